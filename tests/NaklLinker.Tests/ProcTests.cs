/*
 * Checks Proc helpers inside the test process: string conversions, ordered-list helpers, Hash64
 * normalisation, param.xml settings, file renaming and old backup cleanup, and logging. The
 * assembly attribute turns off parallel runs for all test classes, because Settings here and
 * RestClientForCallers in JobTests both write the same param.xml, and logs are written beside the
 * test binary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ObteVia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NaklLinker.Tests
{
	public class ProcTests
	{
		[Fact]
		public void Conversions()
		{
			Assert.Equal(12, "12шт".ToInt32());
			Assert.Equal(-12, "-12шт".ToInt32());
			Assert.Equal(12.5, "12.5 руб".ToDouble());
			Assert.Equal(1.5, "1,5".ToDouble());
			Assert.Equal(1.5, "1.5".ToDouble());
			Assert.Equal(-1.5, "-1,5".ToDouble());
			Assert.Equal(-12.5, "-12.5 руб".ToDouble());
			// Day comes first, and the two-digit year 24 becomes 2024.
			Assert.Equal(new DateTime(2024, 3, 5, 10, 20, 30), "05.03.24 10:20:30".ToDateTime());
			// The short last group "12" is padded with zeros on the right to twelve digits.
			Assert.Equal(new Guid("12345678-1234-1234-1234-120000000000"), "{12345678-1234-1234-1234-12}".ToGuid());
			// Characters map by position: '-' becomes '+', and '_', which has no counterpart, is
			// deleted, so "a-b_c" gives "a+bc".
			Assert.Equal("a+bc", "a-b_c".ReplaceChars("-_", "+"));
			Assert.Equal("ab", "a__b".ReplaceChars("_", ""));
			// Outer whitespace is trimmed and the inner tab becomes a space; the numeric argument
			// cuts the result to that many characters.
			Assert.Equal("ab c", " \tab\tc ".WOBadChar());
			Assert.Equal("abc", "abcdef".WOBadChar(3));
		}

		[Fact]
		public void OrderedListsAndHash()
		{
			List<int> a = new List<int> { 5, 1, 4, 2, 3 };
			Assert.False(a.IsOrdered());
			a.SortOrdered();
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, a);
			// ClueOrdered merges two sorted lists into one sorted list.
			List<int> c = Proc.ClueOrdered(new List<int> { 1, 4, 7 }, new List<int> { 2, 3, 9 });
			Assert.Equal(new[] { 1, 2, 3, 4, 7, 9 }, c);
			Assert.True(c.IsOrdered());

			// Hash64 ignores case and extra spaces, but a different digit changes the hash.
			Assert.Equal(Proc.Hash64("АРБИДОЛ 0,1 N10 КАПС"), Proc.Hash64("  арбидол  0,1 n10   капс"));
			Assert.NotEqual(Proc.Hash64("АРБИДОЛ 0,1 N10 КАПС"), Proc.Hash64("АРБИДОЛ 0,2 N10 КАПС"));
		}

		[Fact]
		public void Settings()
		{
			string value = Guid.NewGuid().ToString();
			Proc.SetSetting(value, "TestKey", "TESTS");
			Assert.Equal(value, Proc.GetSetting("TestKey", "TESTS"));
			Assert.Equal(value, XDocument.Load(Proc.GetProgPath("param.xml")).Root.Element("TESTS").Element("TestKey").Value);
			// A missing key gives an empty string, not null.
			Assert.Equal(String.Empty, Proc.GetSetting("NoSuchKey", "TESTS"));
		}

		[Fact]
		public void Files()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			string xml = Path.Combine(dir, "n.xml");
			File.WriteAllText(xml, "<a/>");
			// RenameExt moves the file to the new extension and returns the new path.
			Assert.Equal(Path.Combine(dir, "n.bak"), Proc.RenameExt(xml, ".bak"));
			Assert.False(File.Exists(xml));

			foreach (string name in new[] { "o.bad", "p.xml", "q.bak" }) File.WriteAllText(Path.Combine(dir, name), "");
			foreach (string name in new[] { "n.bak", "o.bad", "p.xml" }) File.SetLastWriteTime(Path.Combine(dir, name), DateTime.Now.AddDays(-3));
			// With a cutoff two days back, the three-day-old n.bak and o.bad are deleted. The
			// equally old p.xml and the fresh q.bak remain, and the count returned is 2.
			Assert.Equal(2, Proc.DeleteOldBak(dir, DateTime.Now.AddDays(-2)));
			string[] left = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
			Array.Sort(left);
			Assert.Equal(new[] { "p.xml", "q.bak" }, left);

			// AddBS appends a separator, so plain concatenation forms a path inside dir.
			File.WriteAllText(Proc.AddBS(dir) + "r.xml", "<a/>");
			Assert.True(File.Exists(Path.Combine(dir, "r.xml")));
			Directory.Delete(dir, true);
		}

		[Fact]
		public void ErrorToLog()
		{
			string text = "Ошибка " + Guid.NewGuid();
			Proc.ErrorToLog(text, null, "test.log");
			// ErrorToLog writes the text prefixed with "!!! " to the named log and also copies it
			// into error.log.
			Assert.Contains("!!! " + text, ReadLog("test.log"));
			Assert.Contains(text, ReadLog("error.log"));

			// на месте лога папка: открыть нельзя (доступ запрещен), запись в лог пропускается
			Directory.CreateDirectory(Proc.GetProgPath("denied.log"));
			Proc.WriteToLog(text, "denied.log");
		}

		// лог держит открытым Proc, поэтому читаем с FileShare.ReadWrite
		static string ReadLog(string log)
		{
			using (FileStream fs = new FileStream(Proc.GetProgPath(log), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (StreamReader reader = new StreamReader(fs, Proc.cp1251))
				return reader.ReadToEnd();
		}
	}
}
