/*
 * Start: picks the data folder, loads it through TrackerService and shows the main window with the
 * three tab view models, the input and summary tabs sharing one sale-mode setting.
 */
using System.IO;
using System.Windows;
using RoIncome.App.ViewModels;
using RoIncome.Core.Services;
using RoIncome.Core.Storage;

namespace RoIncome.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // 実行ファイルの隣に書けなければ %LOCALAPPDATA% に置く。旧単一 JSON はフォルダの隣。
        var dir = Path.Combine(AppContext.BaseDirectory, "data");
        if (!FolderDataStore.CanWrite(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoIncome", "data");
        var svc = new TrackerService(new FolderDataStore(dir, Path.Combine(Path.GetDirectoryName(dir)!, "data.json")));

        var settings = new DisplaySettings(svc);
        var main = new MainViewModel(new InputViewModel(svc, settings), new SummaryViewModel(svc, settings), new MasterViewModel(svc));
        new MainWindow { DataContext = main }.Show();
    }
}
