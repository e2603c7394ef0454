/*
 * Load and save target for the whole AppData object.
 */
using RoIncome.Core.Models;

namespace RoIncome.Core.Storage;

/// <summary>AppData の読み書き先。</summary>
public interface IDataStore
{
    AppData Load();
    void Save(AppData data);
}
