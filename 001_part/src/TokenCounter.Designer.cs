using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

#nullable restore
internal class TokenCounter
{
    internal static Dictionary<string, int> TokenCounts;
}
