/*
 * Loads the window's markup and, when closing, casts DataContext to MainViewModel to flush the
 * input tab's pending auto-save.
 */
using System.ComponentModel;
using System.Windows;
using RoIncome.App.ViewModels;

namespace RoIncome.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>自動保存の待ち時間内の編集も、閉じる前に書き出す。</summary>
    private void OnClosing(object? sender, CancelEventArgs e) => ((MainViewModel)DataContext).Input.FlushAutoSave();
}
