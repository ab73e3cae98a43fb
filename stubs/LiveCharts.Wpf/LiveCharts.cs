// Stand-in for the LiveCharts and LiveCharts.Wpf packages (0.9.7), which the registry here does
// not serve. It holds only the members MEASapp uses and draws nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LiveCharts.Wpf;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    public class SeriesCollection : ObservableCollection<LineSeries>
    {
    }
}

namespace LiveCharts.Wpf
{
    public class LineSeries
    {
        public IList Values { get; set; }
    }

    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            "Series", typeof(SeriesCollection), typeof(CartesianChart));

        public SeriesCollection Series
        {
            get { return (SeriesCollection)GetValue(SeriesProperty); }
            set { SetValue(SeriesProperty, value); }
        }
    }
}
