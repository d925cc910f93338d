/*
 * Reads fields from Aspose PST MessageInfo objects by looking up public instance properties
 * through reflection. Each getter tries several candidate property names in order and returns the
 * first usable value, so a property that is absent, of the wrong type or throwing falls through to
 * the next name or to a default. Separately, items are mapped to the strings "Contact", "Calendar"
 * or "Email" by plain text matching. ResolveKind tries the message class first, then the folder's
 * container class, then the folder display name, and finally falls back to "Email".
 */
using System.Reflection;

namespace AlleLix.Engine.Explorer;

/// <summary>Helpers compartilhados: leitura tolerante de propriedades dos MessageInfo do Aspose e classificação de tipo de item (Email/Calendar/Contact).</summary>
internal static class PstMessageInfoHelper
{
    /// <summary>
    /// Returns the first non-blank candidate, trimmed, or "" when none has text, so callers never
    /// receive null.
    /// </summary>
    public static string GetSenderDisplay(Aspose.Email.Storage.Pst.MessageInfo info)
    {
        foreach (var name in new[] { "SenderRepresentativeName", "SenderName", "DisplaySenderName", "SentRepresentingName", "SenderEmailAddress" })
        {
            string? value = TryGetStringProperty(info, name);
            // A whitespace-only value counts as missing, so a SenderName of "  " falls through to
            // DisplaySenderName.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Takes the first strictly positive size among the candidates. Zero, negative, non-numeric or
    /// absent values are treated as missing, and the result is 0 when all of them fail.
    /// </summary>
    public static long GetMessageSize(Aspose.Email.Storage.Pst.MessageInfo info)
    {
        foreach (var name in new[] { "MessageSize", "Size", "MessageSize32" })
        {
            long value = TryGetLongProperty(info, name);
            if (value > 0) return value;
        }
        return 0;
    }

    /// <summary>
    /// An explicit boolean property wins even when it is false. The message-class text check only
    /// runs when neither name yields a real bool.
    /// </summary>
    public static bool GuessHasAttachment(Aspose.Email.Storage.Pst.MessageInfo info)
    {
        foreach (var name in new[] { "HasAttachments", "HasAttachment" })
        {
            bool? flag = TryGetBoolProperty(info, name);
            if (flag.HasValue) return flag.Value;
        }
        try
        {
            // Any exception from reading the class is swallowed, and the method then answers
            // false.
            string cls = info.MessageClass ?? "";
            if (cls.Contains("IPM.Note", StringComparison.OrdinalIgnoreCase)
                && cls.Contains("Attach", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Data de entrega/criação como ISO-8601 UTC (ou null).</summary>
    public static string? GetDateIso(Aspose.Email.Storage.Pst.MessageInfo info)
    {
        // Candidates are tried in priority order, and values that are not DateTime are skipped. A
        // default DateTime is also skipped, so an unset DeliveryTime falls back to
        // ClientSubmitTime.
        foreach (var name in new[] { "DeliveryTime", "ClientSubmitTime", "CreationTime" })
        {
            try
            {
                PropertyInfo? prop = info.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (prop is null) continue;
                object? value = prop.GetValue(info);
                // A value of Unspecified kind is treated as local time by ToUniversalTime. The "O"
                // format gives a round-trip string ending in "Z".
                if (value is DateTime dt && dt != default)
                    return dt.ToUniversalTime().ToString("O");
            }
            catch { }
        }
        return null;
    }

    /// <summary>Classifica o tipo de item pela classe MAPI da mensagem (texto puro, sem Aspose): <c>IPM.Contact*</c> → "Contact"; <c>IPM.Appointment*</c>/<c>IPM.Schedule*</c> (reuniões/convites) → "Calendar"; o resto → "Email".</summary>
    public static string ClassifyKind(string? messageClass)
    {
        // Contact is tested before Calendar, so a class starting with "IPM.Contact" stays Contact
        // even if it contains "Meeting". For example, "IPM.Schedule.Meeting.Request" becomes
        // Calendar.
        string cls = messageClass ?? "";
        if (cls.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)
            || cls.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
            return "Contact";
        if (cls.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
            || cls.StartsWith("IPM.Schedule", StringComparison.OrdinalIgnoreCase)
            || cls.Contains("Meeting", StringComparison.OrdinalIgnoreCase))
            return "Calendar";
        return "Email";
    }

    /// <summary>Classifica pela classe de container da pasta (ou null).</summary>
    public static string? ClassifyFromContainerClass(string? containerClass)
    {
        // Returns null rather than "Email" so that ResolveKind can still fall through to the
        // folder name.
        string cc = (containerClass ?? "").Trim();
        if (cc.Length == 0) return null;
        if (cc.Contains("IPF.Contact", StringComparison.OrdinalIgnoreCase)
            || cc.Equals("IPF.Contact", StringComparison.OrdinalIgnoreCase))
            return "Contact";
        if (cc.Contains("IPF.Appointment", StringComparison.OrdinalIgnoreCase)
            || cc.Contains("IPF.Schedule", StringComparison.OrdinalIgnoreCase))
            return "Calendar";
        return null;
    }

    /// <summary>Último recurso: classifica pelo nome da pasta em vários idiomas.</summary>
    public static string? ClassifyFromFolderName(string? displayName)
    {
        // The name is lowercased and matched by substring, with contacts checked first. For
        // example, "Meus Contatos" becomes "meus contatos", which contains "contato" and so gives
        // Contact.
        string name = (displayName ?? "").Trim().ToLowerInvariant();
        if (name.Length == 0) return null;
        if (name.Contains("contact", StringComparison.Ordinal)
            || name.Contains("contato", StringComparison.Ordinal)
            || name.Contains("kontakt", StringComparison.Ordinal)
            || name.Contains("contacto", StringComparison.Ordinal)
            || name.Contains("kontak", StringComparison.Ordinal))
            return "Contact";
        if (name.Contains("calendar", StringComparison.Ordinal)
            || name.Contains("calendário", StringComparison.Ordinal)
            || name.Contains("calendario", StringComparison.Ordinal)
            || name.Contains("agenda", StringComparison.Ordinal)
            || name.Equals("kalender", StringComparison.Ordinal)
            || name.Contains("kalender", StringComparison.Ordinal))
            return "Calendar";
        return null;
    }

    /// <summary>Combina classe da mensagem (quando existe) com a classe de container da pasta.</summary>
    public static string ResolveKind(string? messageClass, string? containerClass, string? folderDisplayName = null)
    {
        // A whitespace-only message class counts as absent. For example, ("", "IPF.Appointment",
        // null) skips ClassifyKind and yields Calendar.
        string cls = (messageClass ?? "").Trim();
        if (cls.Length > 0)
            return ClassifyKind(cls);
        return ClassifyFromContainerClass(containerClass) ?? ClassifyFromFolderName(folderDisplayName) ?? "Email";
    }

    public static string GetMessageClass(Aspose.Email.Storage.Pst.MessageInfo info)
    {
        // Yields "" both for a null class and for any exception thrown by the getter.
        try { return info.MessageClass ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Non-string values are turned into text with Convert.ToString. The result is null when the
    /// property is missing or its getter throws.
    /// </summary>
    private static string? TryGetStringProperty(object obj, string name)
    {
        try
        {
            PropertyInfo? prop = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop is null) return null;
            object? value = prop.GetValue(obj);
            return Convert.ToString(value)?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A result of 0 means missing. A value that Convert.ToInt64 cannot convert throws, which is
    /// caught and also gives 0.
    /// </summary>
    private static long TryGetLongProperty(object obj, string name)
    {
        try
        {
            PropertyInfo? prop = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop is null) return 0;
            object? value = prop.GetValue(obj);
            if (value is null) return 0;
            return Convert.ToInt64(value);
        }
        catch
        {
            return 0;
        }
    }
    /// <summary>
    /// Only a boxed bool counts. A null value or any other type yields null, so the caller moves on
    /// to its next candidate.
    /// </summary>
    private static bool? TryGetBoolProperty(object obj, string name)
    {
        try
        {
            PropertyInfo? prop = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop is null) return null;
            object? value = prop.GetValue(obj);
            if (value is bool b) return b;
            return null;
        }
        catch
        {
            return null;
        }
    }
}
