/*
 * Holds the three tab view models; each change of the selected tab saves pending input, then
 * refreshes only the tab being opened.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RoIncome.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(InputViewModel input, SummaryViewModel summary, MasterViewModel master)
    {
        Input = input;
        Summary = summary;
        Master = master;
    }

    public InputViewModel Input { get; }
    public SummaryViewModel Summary { get; }
    public MasterViewModel Master { get; }

    [ObservableProperty] private int _selectedTabIndex;

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Runs first on every switch, even when leaving the input tab; indexes other than 0, 1 or
        // 2 refresh nothing.
        Input.FlushAutoSave();
        switch (value)
        {
            case 0: Input.Refresh(); break;
            case 1: Summary.Refresh(); break;
            case 2: Master.Refresh(); break;
        }
    }
}
