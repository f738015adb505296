/*
 * Static helpers for tolerant string cleanup and parsing, text logging, paths relative to the
 * executable's folder, ordering of lists, a 64-bit text hash, XML-backed settings and SQL Server
 * maintenance, plus the Watch timer and the Param settings store. The parsers fall back to
 * WriteToLog with "error.log" when input cannot be read. ErrorToLog formats errors and feeds them
 * to WriteToLog, which opens each log under GetProgPath once and keeps its writer in a shared
 * dictionary. GetSetting and SetSetting lazily create a single Param over param.xml in the program
 * folder. Param caches sections in memory and reads or rewrites the XML under a lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ObteVia
{
static public class Proc
{

/// <summary>
/// Code page 1251 encoding that WriteToLog uses for every log file.
/// </summary>
public static Encoding cp1251 = Encoding.GetEncoding(1251);

private static CultureInfo ci_number = CultureInfo.InvariantCulture;

#region performance

#endregion

#region vacabulary
#endregion

#region handmade lists

#endregion

#region text data type helping extension methods

/// <summary>
/// Returns at most len leading characters, and an empty string for null or a non-positive len. For
/// example, "abcdef".Left(3) gives "abc", and "ab".Left(5) gives "ab" unchanged.
/// </summary>
public static string Left(this string val, int len)
{
	if (val == null || len<=0) return string.Empty;
	if (val.Length > len) val = val.Substring(0, len);
	return val;
  }

/// <summary>
/// Counts the occurrences of c with a linear scan. val must not be null.
/// </summary>
public static int Occurs(this string val, char c)
{
	int nn = 0;
	for (int j = 0; j < val.Length; j++) if (val[j] == c) nn++;
	return nn;
}

	/// <summary>
	/// Turns tabs into spaces, trims only when the first or last character is whitespace, then cuts
	/// to max_len. Null, empty or all-blank input gives an empty string. For example, "\tab "
	/// becomes " ab " and then "ab".
	/// </summary>
	public static string  WOBadChar(this string val, int max_len = 999999)
	{
		if (val == null) return string.Empty;
		if (val.Length == 0) return string.Empty;
		if (val.IndexOf('\t')>=0) val = val.Replace('\t', ' ');
		if (char.IsWhiteSpace(val[0]) || char.IsWhiteSpace(val[val.Length - 1]))
		{
			val = val.Trim();
			if (val.Length == 0) return string.Empty;
		}
		if (val.Length > max_len) val = val.Substring(0, max_len);
		return val;
	}

	/// <summary>
	/// Same cleanup as WOBadChar, but null, empty or all-blank input gives null instead of an empty
	/// string.
	/// </summary>
	public static string WOBadCharNull(this string val, int max_len = 999999)
	{
		if (val == null) return null;
		if (val.Length == 0) return null;
		if (val.IndexOf('\t') >= 0) val = val.Replace('\t', ' ');
		if (char.IsWhiteSpace(val[0]) || char.IsWhiteSpace(val[val.Length - 1]))
		{
			val = val.Trim();
			if (val.Length == 0) return null;
		}
		if (val.Length > max_len) val = val.Substring(0, max_len);
		return val;
	}

/// <summary>
/// For each index i, remove_char[i] is replaced by set_char[i] when set_char is long enough,
/// otherwise it is deleted. All work happens in one char array that is copied only on the first
/// match, and len tracks its shrinking logical length. Tracing ("{a}b", "{}", "") removes '{' to
/// give "a}b", then '}' to give "ab". When nothing matches, the original instance is returned.
/// </summary>
public static string ReplaceChars(this string val, string remove_char, string set_char)
{
	if (val==null) return string.Empty;
    char[] val_c = null;
    int len = val.Length;
    for (int i = 0; i < remove_char.Length; i++)
    {
		char Chr = remove_char[i];
		int pos = val.IndexOf(Chr);
		if (pos >= 0)
        {
           if (val_c==null) val_c = val.ToCharArray();
           // Deletions only shift characters left, by as many places as have been removed so far,
           // so the first occurrence in val_c cannot lie before the original position minus that
           // count.
           int j = pos - (val.Length - len);
            if (j < 0) j = 0;

			if (i < set_char.Length)
            {
                // replace
                for (int k = j; k < len; k++) if (val_c[k] == Chr) val_c[k] = set_char[i];
            }
            else
            {
                // remove
                for (int h = j, g = j; h < len; g++)
			       if (val_c[g] != Chr)
                  {
                      if (h < g) val_c[h] = val_c[g];
                      h++;
                  }
                  else
                  {
                      len--;
                  }
            }

		}
    }

	  if (val_c==null)	return val;
	  if (len == 0)	return string.Empty;

	  return new string(val_c, 0, len);
}

/// <summary>
/// Allocates an upper-cased copy only if some lowercase character exists; otherwise it returns the
/// same instance. val must not be null.
/// </summary>
public static string ToUpperIfNeed(this string val)
{
	for (int i=0; i<val.Length; i++) if (char.IsLower(val, i))
       {
		    val = val.ToUpper();
          break;
       }
	return val;
}

/// <summary>
/// Mirror of ToUpperIfNeed. It returns the same instance when no uppercase character is present.
/// </summary>
public static string ToLowerIfNeed(this string val)
{
	for (int i = 0; i < val.Length; i++) if (char.IsUpper(val, i))
        {
            val = val.ToLower();
            break;
        }
    return val;
}

/// <summary>
/// Parses in three stages. The first stage uses the remembered culture and allows only a decimal
/// point and a leading sign, with no group separators or spaces.
/// </summary>
public static double ToDouble(this string val)
{
	double res;
	if (double.TryParse(val, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, ci_number, out res)) return res;
 	if (string.IsNullOrEmpty(val)) return 0;
	// Second stage uses the other culture: ru-RU when the remembered culture is invariant (empty
	// Name), otherwise invariant. A success here makes that culture the first choice for later
	// calls.
	CultureInfo ci = ci_number.Name.Length == 0 ? new CultureInfo("ru-RU", false) : CultureInfo.InvariantCulture;
	if (double.TryParse(val, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, ci, out res))
    {
		ci_number = ci;
        return res;
    }

    // Last stage rebuilds a number from the first digit run. Any non-digit before it resets the
    // sign, and only a '-' directly before the digits counts. A second separator or any later
    // non-digit ends the scan. For example, "abc -12,5 kg" gives -12.5, "- 5" gives 5 and "1.2.3"
    // gives 1.2.
    StringBuilder sb = new StringBuilder();
    bool before_num = true;
    bool has_point = false;
    bool neg = false;
    foreach (char chr in val)
    {
        if (chr == '.' || chr == ',')
		{
			if (has_point) break;
			// Both '.' and ',' are rewritten to the remembered culture's separator so the final
			// TryParse with that culture accepts the string.
			sb.Append(ci_number.NumberFormat.CurrencyDecimalSeparator);
			has_point = true; before_num = false;
		}
        else if (chr >= '0' && chr <= '9')
        {
            sb.Append(chr);
            before_num = false;
        }
        else if (!before_num) break;
        else neg = chr == '-';
	}

	if (sb.Length==0) return 0;
	if (double.TryParse(sb.ToString(), NumberStyles.AllowDecimalPoint, ci_number, out res)) return neg ? -res : res;
     
	// Input with no usable digits returns 0 silently. Only digit strings that still fail are
	// logged.
	Proc.WriteToLog(string.Format("Exception: Proc.ToDouble('{0}')", val), "error.log");
	return 0;
}

/// <summary>
/// Tries a normal int parse first. Otherwise it accumulates the first run of digits, taking the
/// sign only from a '-' directly before them. For example, "No. -42a" gives -42. Null or empty
/// input gives 0.
/// </summary>
public static int ToInt32(this string val)
{
	int res;
	if (int.TryParse(val, out res)) return res;
	if (string.IsNullOrEmpty(val)) return 0;
	bool before_num = true; 
	bool neg = false;
    res = 0;
    foreach (char chr in val)
		if (chr >= '0' && chr <= '9')
        {
            res = res * 10 + chr - '0';
            before_num = false;
        }
        else if (!before_num) break;
        else neg = chr == '-';
    return neg ? -res : res;
}

/// <summary>
/// Parses exactly with the invariant culture after cutting the input to the format's length, so
/// trailing text is ignored. Null, empty or the blank mask "  .  .  " returns default(DateTime)
/// without logging, and any other failure is logged and also returns default(DateTime).
/// </summary>
public static DateTime ToDateTime(this string val, string format = "dd.MM.yy HH:mm:ss")
{
	if (val == null) return new DateTime();
	if (val.Length > format.Length) val = val.Substring(0, format.Length);
	DateTime res;
	// NoCurrentDateDefault makes a time-only format yield the default date rather than today's
	// date.
	if (DateTime.TryParseExact(val, format, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out res)) return res;
	if (val.Length==0 || val.Equals("  .  .  ")) return new DateTime();
	Proc.WriteToLog(string.Format("Exception: Proc.ToDateTime('{0}', '{1}')", val, format), "error.log");
	return new DateTime();
}

/// <summary>
/// Tries the value as given first. It then strips braces and right-pads with '0' to 36 characters,
/// so a hyphenated GUID that lost its last digits still parses. Anything else throws
/// FormatException.
/// </summary>
public static Guid ToGuid(this string val)
{
	Guid guid;
	if (Guid.TryParse(val, out guid)) return guid;
	val = ReplaceChars(val, "{}", "");
	if (val.Length < 36) val = val.PadRight(36, '0');
	if (Guid.TryParse(val, out guid)) return guid;
	throw new FormatException( string.Format("Exception: Proc.ToGuid('{0}')", val) );
 }

#endregion

#region Log

/// <summary>
/// One writer per log name, opened on first use and kept open for the rest of the process. It is
/// shared by all threads.
/// </summary>
static ConcurrentDictionary<string,StreamWriter> logs = new ConcurrentDictionary<string,StreamWriter>();

/// <summary>
/// Echoes every message to the console except those for error.log. Writes to the same file are
/// serialized by locking its writer, and each line is flushed at once.
/// </summary>
public static void WriteToLog(string text, string log = "info.log")
{
    if ( !log.Equals("error.log", StringComparison.Ordinal) ) Console.WriteLine("{0:dd.MM HH:mm:ss.f} {1}", DateTime.Now, text);

    // пишем внутрянку
 	StreamWriter sw = null;
	try
	{
		// The factory runs only when a log name is first used, so rotation is checked once per
		// name per process. A file over 5,000,000 bytes is renamed to .lo0, replacing any earlier
		// .lo0, before a fresh file is opened.
		sw = logs.GetOrAdd(log, (key) =>
        {
			string fn = GetProgPath(log);
			if (File.Exists(fn) && new FileInfo(fn).Length > 5000000)
			{
				try
				{
					// на всякий случай
					Proc.RenameExt(fn, ".lo0");
				}
				catch
				{
					Console.WriteLine(string.Format("Ошибка переименования в .lo0 {0}", log));
				}
			}
			// Append creates the file when it is absent, and ReadWrite sharing lets other
			// processes read the log while it is held open.
			FileStream fs = new FileStream(fn, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
			return new StreamWriter(fs, Proc.cp1251, 1) { AutoFlush = false };
        });
	}
	catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
	{
		sw = null;
		Console.WriteLine("Ошибка открытия файла {0} \n{1}\n{2}", log, e.Message, e.StackTrace);
	}

	if (sw != null)
	{
	  lock (sw)
	  {
        sw.WriteLine("{0:dd.MM.yy HH:mm:ss} {1}", DateTime.Now, text);
        sw.Flush();
    }
	}
}

/// <summary>
/// err may be an exception or any object, whose ToString is used. The target log gets a short line
/// prefixed "!!!". error.log gets the message, err_text, Data entries, the exception type and only
/// those stack frames that mention "ObteVia".
/// </summary>
public static void ErrorToLog(object err, string err_text=null, string log = "info.log")
{
	string cons_text;
	Exception e = err as Exception;
	if (e == null)
    {
        cons_text = err.ToString();
		if (!string.IsNullOrEmpty(err_text)) err_text = cons_text + "\n\t\t" + err_text;
	}
	else
	{
		cons_text = e.Message;
		StringBuilder sb = new StringBuilder(1024);
		sb.Append(cons_text);
		if (!string.IsNullOrEmpty(err_text))
        {
			sb.AppendFormat("\n\t\t{0}", err_text);
			cons_text = err_text + ": " + cons_text;
		}
		foreach (DictionaryEntry el in e.Data)
			sb.AppendFormat("\n\t\t{0}: {1}", el.Key.ToString(), el.Value.ToString());
		sb.AppendFormat("\n\t\tType: {0}", e.GetType().ToString());
		if (!string.IsNullOrEmpty(e.StackTrace))
		{
			foreach (string s in e.StackTrace.Replace("  ", "\t\t").Split('\n'))
				if (s.Contains("ObteVia"))
				{
					sb.AppendFormat("\n{0}", s);
				}
		}
		err_text = sb.ToString();
	}
	// A non-exception with no err_text has nothing extra, so error.log receives the same short
	// text.
	if (string.IsNullOrEmpty(err_text))
	{
        WriteToLog("!!! " + cons_text, log);
        WriteToLog(cons_text, "error.log");
	}
	else
	{
		WriteToLog("!!! " + cons_text + " (подробнее в Error.log)", log);
        WriteToLog(err_text, "error.log");
	}

    // Each inner exception is logged recursively with the parent's assembled details as its
    // err_text, so every inner entry repeats the parent's text.
    if (err is AggregateException)
    {
        var ae = (err as AggregateException);
        foreach (var ex in ae.InnerExceptions)
        {
            ErrorToLog(ex, err_text, log);
        }
    }
}

/// <summary>
/// Replaces any existing file that has the target name and returns the new path. An empty extension
/// or a missing file returns the path unchanged. For example, "info.log" with ".lo0" becomes
/// "info.lo0".
/// </summary>
public static string RenameExt(string file, string ext)
{
	string result = file;
	if (!string.IsNullOrEmpty(ext) && File.Exists(file))
	{
		result = Path.ChangeExtension(file, ext);
		if (File.Exists(result)) File.Delete(result);
		File.Move(file, result);
	}
	return result;
}

/// <summary>
/// When false, DebugToLog discards its text.
/// </summary>
public static bool debug_mode = false;

public static void DebugToLog(string text, string log = "info.log")
{
	if (debug_mode) WriteToLog(text, log);
}
#endregion

#region Files, path & exe

public static string GetVersion()
{
	string result = typeof(Proc).Assembly.GetName().Version.ToString();
	result = result.Substring(0, result.LastIndexOf('.'));
	return result;
}

/// <summary>
/// Base directory of the application domain with a trailing separator. It is computed on the first
/// GetProgPath call.
/// </summary>
static string prog_folder;

/// <summary>
/// A path not starting with '\' and lacking a drive colon at index 1 is prefixed with the program
/// folder. For example, "param.xml" becomes the program folder plus "param.xml", while "C:\x" is
/// returned as is. Null or blank input returns the folder itself.
/// </summary>
public static string GetProgPath(string path = null)  // абсолютный путь к файлу исполняемого файла
{
	if (string.IsNullOrEmpty(prog_folder))
    {
		prog_folder = AppDomain.CurrentDomain.BaseDirectory.AddBS();
	}

    if (string.IsNullOrEmpty(path))  return prog_folder;

    if (char.IsWhiteSpace(path, path.Length-1) || char.IsWhiteSpace(path, 0))
    {
        path = path.Trim();
        if (string.IsNullOrEmpty(path)) return prog_folder;
    }
    if (path[0]!='\\' && (path.Length<2 || path[1]!=':')) path = prog_folder + path;
    return path;
}

/// <summary>
/// Trims and appends the platform directory separator when it is missing. Null or blank input gives
/// an empty string.
/// </summary>
public static string AddBS(this string folder)
{
    if (string.IsNullOrEmpty(folder)) return string.Empty;
    if (char.IsWhiteSpace(folder, folder.Length-1) || char.IsWhiteSpace(folder, 0))
    {
        folder = folder.Trim();
        if (string.IsNullOrEmpty(folder)) return string.Empty;
    }
    if (folder[folder.Length-1] != Path.DirectorySeparatorChar) folder += Path.DirectorySeparatorChar;
    return folder;
}

public static void PressAnyKey()
{
}

/// <summary>
/// "*.ba?" narrows the listing, then only .BAK or .BAD files, compared case-insensitively, older
/// than before are deleted. Only ArgumentException is caught and logged; other IO errors propagate.
/// Returns the number deleted.
/// </summary>
public static int DeleteOldBak(string folder, DateTime before)
{
	int count = 0;
	try
	{
		foreach (string f in Directory.GetFiles(folder, "*.ba?"))
		{
			if (File.GetLastWriteTime(f) < before)
			{
				string ext = Path.GetExtension(f).ToUpperInvariant();
				if (ext.Equals(".BAK") || ext.Equals(".BAD"))
				{
					File.Delete(f);
					count++;
				}
			}
		}
	}
	catch (System.ArgumentException e)
	{
		Proc.ErrorToLog(e, folder);
	}
	return count;
}

/// <summary>
/// Deletes every file directly in the folder, not in subfolders, whose last write is older than
/// before. It catches only ArgumentException and returns the count deleted.
/// </summary>
public static int DeleteOldAll(string folder, DateTime before)
{
	int count = 0;
	try
	{
		foreach (string f in Directory.GetFiles(folder, "*.*"))
		{
			if (File.GetLastWriteTime(f) < before)
			{
				File.Delete(f);
				count++;
			}
		}
	}
	catch (System.ArgumentException e)
	{
		Proc.ErrorToLog(e, folder);
	}
	return count;
}
#endregion

#region WinAPI
/// <summary>
/// Reports collection counts for generations 0, 1 and 2 and the managed heap size in kilobytes
/// without forcing a collection.
/// </summary>
public static string WorkStat()
{
	return string.Format("Сборка мусора {0}/{1}/{2} раз. Память: {3} Кб", GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), GC.GetTotalMemory(false)/1024);
}
#endregion

#region Групповые
/// <summary>
/// Rejects non-positive numbers and even numbers except 2, then tries odd divisors up to the square
/// root. For example, 15 fails at 3, while 13 stops once 5*5 exceeds 13 and stays true.
/// </summary>
public static bool IsPrime(this int x)
{
	bool result = true;
	if (x <= 0 || (x != 2 && (x & 1) == 0)) result = false;
	else
		for (int i = 3; (i * i <= x); i += 2)
		{
			if (x % i == 0)
			{
				result = false;
				break;
			}
		}

	return result;
}

/// <summary>
/// True when the public method of that name on the runtime type is declared by a type other than T.
/// GetMethod throws on overloads and returns null when no such method exists, so the name must
/// match exactly one public method.
/// </summary>
public static bool IsOverride<T>(this T v, string method)
 	where T : class
{
  return v.GetType().GetMethod(method).DeclaringType != typeof(T);
}

/// <summary>
/// Checks for non-decreasing order, and equal neighbours are allowed.
/// </summary>
public static bool IsOrdered<T>(this IList<T> l)
		where T : IComparable<T>
{
	if (l.Count <= 1) return true;
	for (int i = 1; i < l.Count; i++)
		if (l[i-1].CompareTo(l[i]) > 0) return false;

	return true;
}

/// <summary>
/// Insertion sort for nearly ordered lists. Each out-of-place item is binary-searched into the
/// sorted prefix and shifted into place. max_cnt budgets about twice Count element moves, and once
/// it is spent the list is handed to List.Sort. For example, [1,3,2,4]: at i=2, the search for 2 in
/// [1,3] returns ~1, so j=1 and the budget drops from 8 to 7.
/// </summary>
public static void SortOrdered<T>(this List<T> a)
		where T : IComparable<T>
{
	if (a.Count <= 1) return;

	int max_cnt = a.Count * 2;
	for (int i = 1; i < a.Count; i++)
	{
		if (a[i-1].CompareTo(a[i]) > 0)
		{
			if (max_cnt < 0)
			{
				a.Sort();
				return;
			}
			T ob = a[i];
			int j = a.BinarySearch(0, i, ob, Comparer<T>.Default);
			if (j<0) j = -j-1;
			max_cnt -= i - j;
			for (int k = i; k > j; k--) a[k] = a[k-1];
			a[j] = ob;
		}
	}
}

/// <summary>
/// Merges two ascending lists into a new one. Ties take a2's element first because a1 wins only
/// when strictly smaller. For example, [1,3] and [2,3] give 1, 2, a2's 3, then a1's 3.
/// </summary>
public static List<T> ClueOrdered<T>( List<T> a1, List<T> a2)
		where T : IComparable<T>
{
  int l1 = a1.Count;
  int l2 = a2.Count;
  int i1 = 0;
  int i2 = 0;
  List<T> result=new List<T>(l1 + l2);
  while(i2<l2 || i1<l1)
  {
     if (i2==l2 || (i1<l1 && a1[i1].CompareTo(a2[i2])<0))
     {
		result.Add(a1[i1]);
	    i1++;
	 }
     else if (i2 < l2)
	 {
		result.Add(a2[i2]);
	    i2++;
	 }
   }
  return result;
}
#endregion

#region Действия над дух файлами

/// <summary>
/// Opens read-only with no sharing, so it fails while another process has the file open and blocks
/// other processes while held. Failures are logged and return null, and the caller must dispose the
/// stream.
/// </summary>
public static FileStream TryOpenFile(string file)
{

	FileStream fs = null;
	try
	{
		fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
	}
	catch (System.IO.IOException e)
	{
		Proc.ErrorToLog(e);
	}
	catch (UnauthorizedAccessException e)
	{
		Proc.ErrorToLog(e);
	}
	return fs;
}
#endregion

#region hash64

/// <summary>
/// Case-insensitive hash using the hash*33+c step, with prev allowing strings to be chained. Digit
/// runs and letter runs are hashed as tokens, and a space value (32) is mixed in between runs and
/// after the last one. Any other characters collapse into a single separator. So "ABC-12", "abc 12"
/// and "abc12" hash alike.
/// </summary>
public static ulong Hash64(string str, ulong prev=0)
{
	// регистр не важен

	ulong hash = prev;

	int type = 0;
	for (int i = 0; i < str.Length; i++)
	{
		char c = str[i];
        if (char.IsDigit(c))
        {
            if (type != 1)
            {
                if (type != 0) hash = (((hash << 5) + hash) + 32);
                type = 1;
            }
            hash = (((hash << 5) + hash) + c);
        }
		else if (type == 1 && (c=='.' || c==','))
		{
			// A '.' or ',' counts only inside a digit run and always hashes as 46, so "1,5" and
			// "1.5" match. Elsewhere it acts as a separator.
			hash = (((hash << 5) + hash) + 46);
		}
        else if (char.IsLetter(c))
        {
            if (type != 2)
            {
				if (type != 0) hash = (((hash << 5) + hash) + 32);
                type = 2;
            }
			if (char.IsUpper(c))
			{
				c = char.ToLower(c);
			}
            hash = (((hash << 5) + hash) + c);
		}
        else if (type != 0)
        {
            hash = (((hash << 5) + hash) + 32);
            type = 0;
        }
    }

	if (type != 0) hash = (((hash << 5) + hash) + 32);

    return hash;
}

#endregion

/// <summary>
/// Creates the Param store over param.xml on first use. A missing key or section gives an empty
/// string.
/// </summary>
public static string GetSetting(string key, string section = "COMMON")
{
	if (sets==null) sets = new Param(GetProgPath("param.xml"));
	return sets.Get(key, section) ?? string.Empty;
}

/// <summary>
/// Resolves the value against the program folder, so an empty setting returns the folder itself.
/// </summary>
public static string GetSettingPath(string key, string section = "COMMON")
{
	return GetProgPath(GetSetting(key, section)); // don't trim
}

/// <summary>
/// Uses the tolerant ToInt32, so a missing setting reads as 0.
/// </summary>
public static int GetSettingInt32(string key, string section = "COMMON")
{
	return GetSetting(key, section).ToInt32();
}

/// <summary>
/// Expects "dd.MM.yy HH:mm:ss". A missing value gives default(DateTime) without logging.
/// </summary>
public static DateTime GetSettingDateTime(string key, string section = "COMMON")
{
	return GetSetting(key, section).ToDateTime();
}

private static Param sets;

/// <summary>
/// Takes the value first, then the key. The XML file is written only when the value differs from
/// the stored one.
/// </summary>
public static void SetSetting(string value, string key, string section = "COMMON")
{
	if (sets == null) sets = new Param(GetProgPath("param.xml"));
	sets.Set(value, key, section);
}

#region SQLClient
/// <summary>
/// Wraps an identifier in brackets and doubles any ']' so the name stays a single identifier. Null
/// gives "[]".
/// </summary>
private static string QuoteName(string name)
{
	return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
}

/// <summary>
/// Lists indexes whose logical fragmentation exceeds 20 percent, then runs DBCC INDEXDEFRAG on each
/// one that is not a system-shipped object, logging the page counts it reports.
/// </summary>
public static void DefragIndexes(this SqlConnection db)
{
	SqlCommand cmd = new SqlCommand("DBCC SHOWCONTIG with FAST, ALL_INDEXES, TABLERESULTS", db);
	// Rows are collected first so the reader is closed before the defrag commands run on the same
	// connection.
	var ids = new List<object>();
	using (SqlDataReader rdr = cmd.ExecuteReader())
	{
		int i_frag = rdr.GetOrdinal("LogicalFragmentation");
		int i_obj = rdr.GetOrdinal("ObjectName");
		int i_ind = rdr.GetOrdinal("IndexName");
		int i_id = rdr.GetOrdinal("ObjectId");
		while (rdr.Read())
		{
			if (rdr.GetDouble(i_frag)>20)
				ids.Add(new { table = rdr.GetString(i_obj), index = rdr.GetString(i_ind), id = rdr.GetInt32(i_id) });
		}
	}
	if (ids.Count == 0) return;
	foreach (dynamic indx in ids)
	{
		string text = "IF OBJECTPROPERTY({0}, 'IsMSShipped') = 0 DBCC INDEXDEFRAG (0, {1}, {2})";
		cmd = new SqlCommand(string.Format(text, indx.id, QuoteName(indx.table), QuoteName(indx.index)), db);
		using (SqlDataReader rdr = cmd.ExecuteReader())
		{
			if (rdr.Read())
			{
				Proc.WriteToLog(string.Format("Дефрагментирован {0}.{1}   Pages scanned: {2}  Moved: {3}  Removed: {4}",indx.table,indx.index,rdr["Pages Scanned"],rdr["Pages Moved"],rdr["Pages Removed"]));
			}
		}
	}
}

/// <summary>
/// Keeps only the last MessageText row and passes when it begins with the zero-error summary.
/// Otherwise that last message, or an empty one when there are no rows, is logged as an error and
/// false is returned.
/// </summary>
public static bool CheckDB(this SqlConnection db)
{
	SqlCommand cmd = new SqlCommand("DBCC CHECKDB with TABLERESULTS", db);
	string text = string.Empty;
	using (SqlDataReader rdr = cmd.ExecuteReader())
	{
		while (rdr.Read())
		{
			text = rdr["MessageText"].ToString();
		}
	}
	if (text.StartsWith("CHECKDB found 0 allocation errors and 0 consistency errors"))
	{
		Proc.WriteToLog("Проверка БД пройдена");
		return true;
	}
	Proc.ErrorToLog(text);
	return false;
}

public static void BackupDB(this SqlConnection db, string file)
{
	// The path is passed as a parameter and refers to the database server's disk. WITH INIT
	// overwrites backup sets already in that file.
	SqlCommand cmd = new SqlCommand("declare @db VARCHAR(100);set @db = DB_NAME();BACKUP DATABASE @db TO DISK = @file WITH INIT", db);
	cmd.Parameters.AddWithValue("@file", (object)file ?? DBNull.Value);
	cmd.ExecuteNonQuery();
	Proc.WriteToLog(string.Format("Создана резервная копия БД в файл {0}", file));
}

#endregion
}

#region для контроля за выполнением участка кода

/// <summary>
/// Timer started when the object is created. ToString shows fewer decimals as the time grows: 999
/// ms gives "0.999 сек.", 1234 gives "1.23 сек.", 12345 gives "12.3 сек." and 123456 gives "123
/// сек.".
/// </summary>
sealed class Watch
{
private Stopwatch sw = Stopwatch.StartNew();

public override string ToString()
{
	long ms = sw.ElapsedMilliseconds;
	if (ms > 100000) return string.Format("{0} сек.", ms / 1000);
	if (ms > 10000) return string.Format("{0}.{1:D1} сек.", ms / 1000, (ms % 1000) / 100);
	if (ms > 1000) return string.Format("{0}.{1:D2} сек.", ms / 1000, (ms % 1000) / 10);
	return string.Format("{0}.{1:D3} сек.", ms / 1000, ms % 1000);
}

public long Milliseconds()
{
	return sw.ElapsedMilliseconds;
}

}
#endregion

/// <summary>
/// Settings stored as params/SECTION/key elements in an XML file. The constructor creates an empty
/// windows-1251 file when none exists.
/// </summary>
sealed class Param
{
	private String file;
	/// <summary>
	/// Maps section to key to value. A cached null records that a key is known to be missing.
	/// </summary>
	private ConcurrentDictionary<string, ConcurrentDictionary<string, string>> cache = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();
	/// <summary>
	/// Serializes file loads and saves within this instance only.
	/// </summary>
	private System.Object this_lock = new System.Object();

public Param(string file)
{
	this.file = file;
	if (!System.IO.File.Exists(file))
	{
		new System.Xml.Linq.XDocument(
			new System.Xml.Linq.XDeclaration("1.0", "windows-1251", null),
			new System.Xml.Linq.XElement("params")).Save(file);
	}
}

	 /// <summary>
	 /// Upper-cases the section, then returns a cached entry without reading the file. On a miss it
	 /// loads the whole file. A missing key caches null, a found key caches its whole section, and
	 /// a missing section caches nothing, so later calls read the file again. Edits made to the
	 /// file by others after caching are not seen.
	 /// </summary>
	 public string Get(string key, string section)
	 {
		 section = section.ToUpperIfNeed();
		 string value = null;
		 if (!CacheGet(key, section, out value))
		 {
		   lock (this_lock)
		   {
			 System.Xml.Linq.XElement root = System.Xml.Linq.XDocument.Load(file).Element("params");
			 System.Xml.Linq.XElement sec = root.Element(section);
			 if (sec != null)
			 {
				 System.Xml.Linq.XElement nod = sec.Element(key);
				 if (nod == null)
				 {
				 	  CacheSet(value, key, section);
				 }
				 else
				 {
					 value = nod.Value;
					 foreach (var v in sec.Elements())  // обновить кэш секции
					 {
						 CacheSet(v.Value, v.Name.ToString(), section);
					 }
				 }
			}
		   }
		 }

		 return value;
	 }

	 /// <summary>
	 /// Compares with the current value, treating null as empty, and does nothing when they are
	 /// equal, so setting "" for a missing key writes nothing. cache_only skips the file. value
	 /// must not be null.
	 /// </summary>
	 public void Set(string value, string key, string section, bool cache_only=false)
	 {
		section = section.ToUpperIfNeed();
		if (!value.Equals(Get(key, section) ?? string.Empty, StringComparison.Ordinal))
		{
		 if (!cache_only)
		 {
		  lock (this_lock)
		  {
		   System.Xml.Linq.XElement root = System.Xml.Linq.XDocument.Load(file).Element("params");
		   System.Xml.Linq.XElement sec = root.Element(section);
		   if (sec==null)
		   {
			   sec = new System.Xml.Linq.XElement(section);
			   root.Add(sec);
		   }
		   System.Xml.Linq.XElement nod = sec.Element(key);
		   if (nod==null)
		   {
			   nod = new System.Xml.Linq.XElement(key);
			   sec.Add(nod);
		   }
		   nod.Value = value;
		   root.Document.Save(file);
		  }
		 }
			CacheSet(value, key, section);
		}
	 }

	 private bool CacheGet(string key, string section, out string value)
	 {
		 ConcurrentDictionary<string, string> cache_sec;
		 if (cache.TryGetValue(section, out cache_sec))
		 {
			 return cache_sec.TryGetValue(key, out value);
		 }
		 else
		 {
			 value = null;
			 return false;
		 }
	 }

	 /// <summary>
	 /// If another thread stored the section first, the update lambda returns that existing
	 /// dictionary and points cache_sec at it, so the key lands in the dictionary actually kept.
	 /// </summary>
	 private void CacheSet(string value, string key, string section)
	 {
		 ConcurrentDictionary<string, string> cache_sec;
		 if (!cache.TryGetValue(section, out cache_sec))
		 {
			 cache_sec = new ConcurrentDictionary<string, string>();
			 cache.AddOrUpdate(section, cache_sec, (k,v) => cache_sec = v);
		 }
		 cache_sec[key] = value;
	 }
}

}
