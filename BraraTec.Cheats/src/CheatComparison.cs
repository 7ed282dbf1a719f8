namespace BraraTec.Cheats;

/// <summary>The operator of a memory condition, compared unsigned.</summary>
internal enum CheatComparison
{
    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
}
