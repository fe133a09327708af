using System.Collections.Generic;

internal class TokenCounter
{
    internal static Dictionary<string, int> TokenCounts;
}
