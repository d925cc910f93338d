using System.Text.RegularExpressions;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// Recognises the evaluation notice an unlicensed mail library puts into subjects and bodies, so
/// the licence self-test can tell a cleared runtime and the explorer can show bodies without it.
/// </summary>
public static class AsposeEvaluationWatermark
{
    /// <summary>
    /// One run of text between tags or line breaks that names both the library and an evaluation
    /// copy. Matching inside such a run only keeps the surrounding HTML and the user's own lines.
    /// </summary>
    private static readonly Regex Notice = new(
        @"[^\r\n<>]*(?:Aspose[^\r\n<>]*Evaluation|Evaluation[^\r\n<>]*Aspose)[^\r\n<>]*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool LooksLikeEvaluationText(string? text) =>
        !string.IsNullOrEmpty(text) && Notice.IsMatch(text);

    /// <summary>Text with every notice run removed; null gives "".</summary>
    public static string Strip(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        return LooksLikeEvaluationText(text) ? Notice.Replace(text, "").Trim() : text;
    }
}
