/*
 * Sends a mailbox path to exactly one reader. The path is resolved and its kind detected first.
 * Apple packages and loose EML files go to the package reader and Maildir roots go to the Maildir
 * reader. Proprietary kinds are refused with a logged warning. Other files try the mboxrd reader,
 * then the Aspose sequential reader for .mbx, and finally the binary-safe block reader.
 * ReadMailMessages follows the same routing but hands the caller parsed MailMessage objects
 * instead of raw blocks.
 */
using Aspose.Email;

namespace AlleLix.Engine.Mbox;

/// <summary>
/// Unified read path for mailbox explorer: Apple packages, Maildir, .mbx MBOX, Thunderbird MBOX, standard MBOX.
/// </summary>
internal static class MailboxReadPipeline
{
    public static void ReadEmailBlocks(string path, Func<MboxEmailBlock, bool> onBlock)
    {
        if (onBlock is null || string.IsNullOrWhiteSpace(path)) return;
        // Resolution happens before detection so every later check tests the same path.
        path = MailboxStoreEnumerator.ResolveReadablePath(path);

        var kind = MailboxDetector.Detect(path);
        // The direct path checks also route packages and loose files whose detected kind differs,
        // and this branch is tested before Maildir.
        if (kind == MailboxKind.AppleMailPackage
            || kind == MailboxKind.LooseEmlFolder
            || AppleMailPackageReader.IsEmlxPackage(path)
            || MailboxStoreEnumerator.IsLooseMailFile(path))
        {
            AppleMailPackageReader.ReadEmailBlocks(path, onBlock);
            return;
        }
        if (kind == MailboxKind.MaildirRoot
            || (Directory.Exists(path) && MaildirMailboxReader.IsMaildirRoot(path)))
        {
            MaildirMailboxReader.ReadEmailBlocks(path, onBlock);
            return;
        }
        if (MailboxDetector.IsUnsupportedProprietary(kind))
        {
            AppLogger.Warning(LogModule.Reader,
                MailboxDetector.UnsupportedUserMessage(kind)
                ?? $"Unsupported mailbox format: {MailboxDetector.Describe(kind)} ({path})");
            return;
        }
        if (!File.Exists(path)) return;

        // When this reader returns true the file counts as fully read; otherwise the next reader
        // is tried.
        if (MboxrdPathReader.TryReadAllAsBlocks(path, onBlock))
            return;

        var ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
        if (kind == MailboxKind.EudoraMbx || ext == ".mbx")
        {
            if (MbxAsposeSequentialReader.TryReadAll(path, onBlock))
                return;
        }

        // Last resort for files that none of the readers above handled.
        MboxBinaryReader.ReadMboxEmailBlocksBinarySafe(path, onBlock);
    }

    public static void ReadMailMessages(string path, Func<MailMessage, int, bool> onMessage)
    {
        if (onMessage is null || string.IsNullOrWhiteSpace(path)) return;
        path = MailboxStoreEnumerator.ResolveReadablePath(path);

        var kind = MailboxDetector.Detect(path);
        if (kind == MailboxKind.AppleMailPackage
            || kind == MailboxKind.LooseEmlFolder
            || AppleMailPackageReader.IsEmlxPackage(path)
            || MailboxStoreEnumerator.IsLooseMailFile(path))
        {
            AppleMailPackageReader.ReadMailMessages(path, onMessage);
            return;
        }
        if (kind == MailboxKind.MaildirRoot
            || (Directory.Exists(path) && MaildirMailboxReader.IsMaildirRoot(path)))
        {
            // Blocks that fail to parse are skipped by returning true, so reading continues; the
            // index comes from the block's Offset.
            MaildirMailboxReader.ReadEmailBlocks(path, block =>
            {
                // Disposed after the callback returns, so the callback must not keep the message.
                using var mail = MboxBlockLoader.TryLoad(block);
                if (mail is null) return true;
                return onMessage(mail, (int)block.Offset);
            });
            return;
        }
        if (MailboxDetector.IsUnsupportedProprietary(kind))
        {
            AppLogger.Warning(LogModule.Reader,
                MailboxDetector.UnsupportedUserMessage(kind)
                ?? $"Unsupported mailbox format: {MailboxDetector.Describe(kind)} ({path})");
            return;
        }
        if (!File.Exists(path)) return;

        // Parsed messages come from the mboxrd reader first; if it returns false, the block route
        // below is used.
        if (MboxrdPathReader.TryReadAll(path, onMessage, false))
            return;

        // Unlike the Apple and Maildir routes, this index counts only messages that parsed, so
        // unreadable blocks leave no gaps.
        var index = 0;
        // Runs the block routing again on the resolved path, so the mboxrd, .mbx and binary
        // readers are tried in the same order.
        ReadEmailBlocks(path, block =>
        {
            using var mail = MboxBlockLoader.TryLoad(block);
            if (mail is null) return true;
            return onMessage(mail, index++);
        });
    }
}
