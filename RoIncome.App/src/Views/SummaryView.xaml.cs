/*
 * Code-behind that only loads the XAML-defined summary view.
 */
using System.Windows.Controls;

namespace RoIncome.App.Views;

public partial class SummaryView : UserControl
{
    public SummaryView() => InitializeComponent();
}
