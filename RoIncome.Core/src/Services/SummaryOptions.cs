using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>集計時の切り替え。</summary>
public sealed record SummaryOptions(PriceBasis Basis, SaleMode Sale, bool MergeSessions);

/// <summary>単価の基準：記録時の単価か、今のマスタの単価か。</summary>
public enum PriceBasis { Stored, Current }

/// <summary>日別グラフで何ごとに積むか。</summary>
public enum StackMode { Account, Character, Total }
