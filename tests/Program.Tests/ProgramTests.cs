using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TorbeNex.Tests
{
  public class ProgramTests
  {
    // Writes one record as Program.cs reads it: 22 skipped bytes, day count and time, 3 skipped,
    // the second day count and time, 3 skipped, then lot, slot id and screen id, each after
    // 2 skipped bytes (but lot) and a 2-byte big-endian length.
    static byte[] Rec(int day1, long ms1, int day2, long ms2, byte[] lot, byte[] slot, byte[] screen)
    {
      var r = new List<byte>(new byte[22]);
      r.AddRange(Be(day1, 2).Concat(Be(ms1, 4)).Concat(new byte[3]));
      r.AddRange(Be(day2, 2).Concat(Be(ms2, 4)).Concat(new byte[3]));
      r.AddRange(Be(lot.Length, 2).Concat(lot));
      r.AddRange(new byte[2].Concat(Be(slot.Length, 2)).Concat(slot));
      r.AddRange(new byte[2].Concat(Be(screen.Length, 2)).Concat(screen));
      return r.ToArray();
    }

    static byte[] Be(long value, int count)
    {
      return Enumerable.Range(1, count).Select(k => (byte)(value >> (8 * (count - k)))).ToArray();
    }

    // Text as two bytes a character, the high byte first.
    static byte[] Wide(string text)
    {
      return Encoding.BigEndianUnicode.GetBytes(text);
    }

    static string NewFolder()
    {
      var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    // Runs the built Program.dll in the folder with empty standard input.
    static (int code, string[] output, string error) Run(string dir)
    {
      var start = new ProcessStartInfo("dotnet")
      {
        WorkingDirectory = dir,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Program.dll"));
      using (var process = Process.Start(start))
      {
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), error.Result);
      }
    }

    [Fact]
    public void WritesACsvForEachRecFileAndPrintsItsLines()
    {
      var dir = NewFolder();
      File.WriteAllBytes(Path.Combine(dir, "a.rec"),
        Rec(258, 3600000, 1, 3723000, Wide("L+1"), Encoding.ASCII.GetBytes("S1"), Wide("SCR"))
          .Concat(Rec(365, 1000, 2, 60000, Wide("LOT"), Encoding.ASCII.GetBytes("07"), Wide("X"))).ToArray());
      File.WriteAllBytes(Path.Combine(dir, "b.rec"),
        Rec(1, 7200000, 258, 1000, Wide("B"), Encoding.ASCII.GetBytes("S2"), Wide("Y")));

      var (code, output, _) = Run(dir);

      var a = new[] { "SCR; L+1; S1; 28.07.1927 01:00:00; 13.11.1926 01:02:03", "X; LOT; 07; 12.11.1927 00:00:01; 14.11.1926 00:01:00" };
      var b = new[] { "Y; B; S2; 13.11.1926 02:00:00; 28.07.1927 00:00:01" };
      Assert.Equal(0, code);
      Assert.Equal(a, File.ReadAllLines(Path.Combine(dir, "a.rec.csv")));
      Assert.Equal(b, File.ReadAllLines(Path.Combine(dir, "b.rec.csv")));
      Assert.Equal(a.Concat(b).OrderBy(l => l), output.Take(3).OrderBy(l => l));
      Assert.Equal(new[] { "Press ENTER to exit" }, output.Skip(3));
    }

    [Fact]
    public void AppliesTheRecordRules()
    {
      var dir = NewFolder();
      var csv = Path.Combine(dir, "r.rec.csv");
      File.WriteAllText(csv, string.Join(Environment.NewLine, Enumerable.Repeat("an older csv line", 5)));
      File.WriteAllBytes(Path.Combine(dir, "r.rec"),
        // A zero day count with a time, and a zero day count with none.
        Rec(0, 3600000, 0, 0, Wide("L"), new byte[] { 1, (byte)'A', 0, (byte)'B' }, Wide("S\tC"))
          // First time bytes of 128 and more: no time, and the fields after them still line up.
          .Concat(Rec(258, 0x80000000 + 3600000, 1, 0xFF000000, Wide("L2"), Encoding.ASCII.GetBytes("S2"), Wide("Z"))).ToArray());

      var (code, output, _) = Run(dir);

      var lines = new[] { "SC; L; AB;  01:00:00; ", "Z; L2; S2; 28.07.1927; 13.11.1926" };
      Assert.Equal(0, code);
      Assert.Equal(lines, File.ReadAllLines(csv));
      Assert.Equal(lines.Append("Press ENTER to exit"), output);
    }

    [Fact]
    public void EndsOnACutRecordAndPromptsInAFolderWithoutRecFiles()
    {
      var empty = NewFolder();
      Assert.Equal(new[] { "Press ENTER to exit" }, Run(empty).output);

      var dir = NewFolder();
      File.WriteAllBytes(Path.Combine(dir, "cut.rec"), Rec(1, 1000, 1, 1000, Wide("L"), Wide("S"), Wide("C")).Take(30).ToArray());
      var (code, output, error) = Run(dir);
      Assert.NotEqual(0, code);
      Assert.Contains("System.IO.EndOfStreamException", error);
      Assert.Empty(output);
    }
  }
}
