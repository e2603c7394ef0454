/*
 * Code-behind that only loads the XAML-defined master view.
 */
using System.Windows.Controls;

namespace RoIncome.App.Views;

public partial class MasterView : UserControl
{
    public MasterView() => InitializeComponent();
}
