using RoIncome.Core.Models;
using RoIncome.Core.Storage;

namespace RoIncome.Core.Tests;

/// <summary>Keeps the data in memory and counts the saves.</summary>
internal sealed class MemoryStore(AppData? data = null) : IDataStore
{
    public int Saves { get; private set; }
    public AppData Load() => data ?? new AppData { Version = Services.TrackerService.CurrentVersion };
    public void Save(AppData saved) => Saves++;
}
