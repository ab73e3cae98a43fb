    /*
     * Creates the user control, whose content is loaded from its XAML by InitializeComponent.
     */
    using System.Windows.Controls;

    namespace MEASapp
    {
        public partial class bindings : UserControl
        {
            public bindings()
            {
                InitializeComponent();
            }

        }

    }
