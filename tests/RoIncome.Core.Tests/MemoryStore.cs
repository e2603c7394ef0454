using RoIncome.Core.Models;
using RoIncome.Core.Services;
using RoIncome.Core.Storage;

namespace RoIncome.Core.Tests;

/// <summary>Starts from empty current data and counts the saves.</summary>
internal sealed class MemoryStore : IDataStore
{
    public int Saves { get; private set; }
    public AppData Load() => new() { Version = TrackerService.CurrentVersion };
    public void Save(AppData data) => Saves++;
}
