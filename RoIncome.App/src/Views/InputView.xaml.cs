/*
 * Code-behind that only loads the XAML-defined input view.
 */
using System.Windows.Controls;

namespace RoIncome.App.Views;

public partial class InputView : UserControl
{
    public InputView() => InitializeComponent();
}
