using RoIncome.Core.Models;

namespace RoIncome.Core.Services;

/// <summary>集計時の切り替え。</summary>
public sealed record SummaryOptions(PriceBasis Basis, SaleMode Sale, bool MergeSessions);
