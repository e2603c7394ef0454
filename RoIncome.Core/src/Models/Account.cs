/*
 * Accounts, each holding a list of named characters; both kinds get a fresh Guid on creation.
 */
namespace RoIncome.Core.Models;

/// <summary>アカウント。キャラを持つ。</summary>
public sealed class Account
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<Character> Characters { get; set; } = new();
}

public sealed class Character
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
}
