namespace FMTools.Suitability;

/// <summary>
/// Turns a PascalCase type or attribute name into display words, e.g. "DeepLyingPlaymaker" gives
/// "Deep Lying Playmaker". The same splitting as IxreVia.Contracts' PlayerScoreColumns.Humanize (that assembly
/// is not referenced from here): a new word at each lower-to-upper boundary and before the last
/// capital of a run that is followed by lowercase, so "AMC" stays whole.
/// </summary>
public static class DisplayNameFormatter
{
    public static string Humanize(string pascalCase)
    {
        var words = new List<string>(4);
        var current = new System.Text.StringBuilder(pascalCase.Length);
        for (var i = 0; i < pascalCase.Length; i++)
        {
            var c = pascalCase[i];
            if (i > 0 && char.IsUpper(c))
            {
                var prev = pascalCase[i - 1];
                var nextLower = i + 1 < pascalCase.Length && char.IsLower(pascalCase[i + 1]);
                if (char.IsLower(prev) || (char.IsUpper(prev) && nextLower))
                {
                    words.Add(current.ToString());
                    current.Clear();
                }
            }
            current.Append(c);
        }
        if (current.Length > 0) words.Add(current.ToString());
        return string.Join(' ', words);
    }
}
