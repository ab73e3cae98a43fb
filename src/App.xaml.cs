    using System.Windows;

    namespace MEASapp
    {
        public partial class App : Application
        {
        }
    }
