using System.Text;
using AlleLix.Engine.Mbox;

namespace AlleLixEngine.Tests;

public class MboxReaderTests
{
    [Fact]
    public void SplitsAnMboxIntoItsMessages()
    {
        var path = Path.Combine(Path.GetTempPath(), $"allelix-{Guid.NewGuid():N}.mbox");
        var text = new StringBuilder();
        for (var i = 1; i <= 3; i++)
        {
            text.Append($"From sender{i}@example.com Mon Jan  1 10:00:0{i} 2024\n");
            text.Append($"From: sender{i}@example.com\nSubject: Message {i}\n\nBody {i}\n>From quoted line\n\n");
        }
        File.WriteAllText(path, text.ToString());
        try
        {
            var subjects = new List<string>();
            MboxBinaryReader.ReadMboxEmailBlocksBinarySafe(path, block =>
            {
                var raw = Encoding.UTF8.GetString(block.RawBytes!);
                subjects.Add(raw.Split('\n').First(l => l.StartsWith("Subject:")));
                return true;
            });
            Assert.Equal(new[] { "Subject: Message 1", "Subject: Message 2", "Subject: Message 3" }, subjects);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
