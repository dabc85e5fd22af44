// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO, Java.Util, Java.Text, Java.Math,
// Java.Nio, Java.Interop, Java.Security, Javax.*): the types and members the app and the
// AndroidGpsInformation driver use, each with plain .NET behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Java.Interop
{
    /// <summary>Names the Java-visible method of a JS bridge member.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }
}

namespace Java.Lang
{
    /// <summary>Base of every Java peer: a handle and Dispose.</summary>
    public class Object : IDisposable
    {
        private static long g_nNextHandle;
        public Object() { Handle = new IntPtr(System.Threading.Interlocked.Increment(ref g_nNextHandle)); }
        public IntPtr Handle { get; private set; }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { Handle = IntPtr.Zero; }
        public static implicit operator Object(string s) => s == null ? null : new String(s);
        public static implicit operator Object(int n) => new Integer(n);
    }

    public interface IRunnable { void Run(); }
    public interface ICharSequence { }
    public interface IIterable { Java.Util.IIterator Iterator(); }

    /// <summary>A Java iterable over a .NET list.</summary>
    internal class ListIterable : Object, IIterable
    {
        private readonly IList<Object> m_aItems;
        public ListIterable(IEnumerable<Object> aItems) { m_aItems = aItems.ToList(); }
        public Java.Util.IIterator Iterator() => new Java.Util.ListIterator(m_aItems);
    }

    public sealed class Class : Object
    {
        public Type Type { get; private set; }
        public static Class FromType(Type oType) => new Class { Type = oType };
    }

    public class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string szMessage) : base(szMessage) { }
    }
    public class Exception : Throwable
    {
        public Exception() { }
        public Exception(string szMessage) : base(szMessage) { }
    }
    public class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string szMessage) : base(szMessage) { }
    }
    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException(string szMessage) : base(szMessage) { }
    }
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string szMessage) : base(szMessage) { }
    }
    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string szMessage) : base(szMessage) { }
    }

    public sealed class String : Object, ICharSequence
    {
        private readonly string m_sz;
        public String(string sz) { m_sz = sz ?? ""; }
        /// <summary>Java's String.hashCode: s[0]*31^(n-1) + ... + s[n-1], in 32-bit arithmetic.</summary>
        public override int GetHashCode()
        {
            int nHash = 0;
            foreach (char c in m_sz) { nHash = unchecked(31 * nHash + c); }
            return nHash;
        }
        public override bool Equals(object o) => o is String s && s.m_sz == m_sz;
        public override string ToString() => m_sz;
    }

    public sealed class Integer : Object
    {
        private readonly int m_n;
        public Integer(int n) { m_n = n; }
        public int IntValue() => m_n;
        /// <summary>Unsigned hexadecimal, lower case, no leading zeros.</summary>
        public static string ToHexString(int n) => ((uint)n).ToString("x");
        public override string ToString() => m_n.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Long : Object
    {
        private readonly long m_n;
        public Long(long n) { m_n = n; }
        public static int Signum(long n) => System.Math.Sign(n);
        public override string ToString() => m_n.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class Boolean : Object
    {
        private readonly bool m_b;
        public Boolean(bool b) { m_b = b; }
        public bool BooleanValue() => m_b;
    }

    public sealed class Float : Object { }
    public sealed class Double : Object { }

    public static class Math
    {
        public static double Pow(double a, double b) => System.Math.Pow(a, b);
    }

    public static class JavaSystem
    {
        public static void Exit(int nStatus) => System.Environment.Exit(nStatus);
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string szMessage) : base(szMessage) { }
    }
    public class FileNotFoundException : IOException
    {
        public FileNotFoundException() { }
        public FileNotFoundException(string szMessage) : base(szMessage) { }
    }

    public interface IFilenameFilter { bool Accept(File oDir, string szName); }

    /// <summary>A path on the local file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string szPath) { Path = szPath; }
        public File(File oParent, string szChild) : this(System.IO.Path.Combine(oParent.Path, szChild)) { }
        public File(string szParent, string szChild) : this(System.IO.Path.Combine(szParent, szChild)) { }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        /// <summary>
        /// Symbolic links are not resolved here, unlike Java's getCanonicalPath.
        /// </summary>
        public string CanonicalPath => AbsolutePath;
        public File CanonicalFile => new File(CanonicalPath);
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));
        public string Parent => System.IO.Path.GetDirectoryName(AbsolutePath.TrimEnd('/'));
        public File ParentFile => Parent == null ? null : new File(Parent);
        public bool IsDirectory => System.IO.Directory.Exists(Path);
        public bool IsHidden => Name.StartsWith(".");
        public bool CanRead() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;
        public string[] List(IFilenameFilter oFilter)
        {
            if (!IsDirectory) return null;
            return System.IO.Directory.EnumerateFileSystemEntries(Path).Select(System.IO.Path.GetFileName)
                .Where(sz => oFilter == null || oFilter.Accept(this, sz)).ToArray();
        }
        public override string ToString() => Path;
    }

    /// <summary>Java's InputStream is a .NET Stream in Mono.Android.</summary>
    public class InputStream : System.IO.Stream
    {
        protected readonly System.IO.Stream m_oInner;
        protected InputStream(System.IO.Stream oInner) { m_oInner = oInner; }
        public override bool CanRead => true;
        public override bool CanSeek => m_oInner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => m_oInner.Length;
        public override long Position { get => m_oInner.Position; set => m_oInner.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] aBuffer, int nOffset, int nCount) => m_oInner.Read(aBuffer, nOffset, nCount);
        public override long Seek(long nOffset, System.IO.SeekOrigin eOrigin) => m_oInner.Seek(nOffset, eOrigin);
        public override void SetLength(long nValue) => throw new NotSupportedException();
        public override void Write(byte[] aBuffer, int nOffset, int nCount) => throw new NotSupportedException();
        protected override void Dispose(bool bDisposing) { if (bDisposing) m_oInner.Dispose(); base.Dispose(bDisposing); }
    }

    public class FileInputStream : InputStream
    {
        public FileInputStream(File oFile) : base(OpenRead(oFile)) { }
        private static System.IO.Stream OpenRead(File oFile)
        {
            try { return System.IO.File.OpenRead(oFile.Path); }
            catch (System.IO.IOException oEx) { throw new FileNotFoundException(oEx.Message); }
        }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        private readonly System.IO.FileStream m_oStream;
        public FileOutputStream(File oFile) { m_oStream = System.IO.File.Create(oFile.Path); }
        public void Write(byte[] aBytes) => m_oStream.Write(aBytes, 0, aBytes.Length);
        protected override void Dispose(bool bDisposing) { if (bDisposing) m_oStream.Dispose(); base.Dispose(bDisposing); }
    }

    public class InputStreamReader : Java.Lang.Object
    {
        internal readonly System.IO.StreamReader m_oReader;
        public InputStreamReader(System.IO.Stream oStream) { m_oReader = new System.IO.StreamReader(oStream, Encoding.UTF8); }
    }

    public class BufferedReader : Java.Lang.Object
    {
        private readonly InputStreamReader m_oReader;
        public BufferedReader(InputStreamReader oReader) { m_oReader = oReader; }
        public string ReadLine() => m_oReader.m_oReader.ReadLine();
        public void Close() => m_oReader.m_oReader.Dispose();
    }
}

namespace Java.Util
{
    public interface IIterator { bool HasNext { get; } Java.Lang.Object Next(); }
    public interface IComparator { int Compare(Java.Lang.Object lhs, Java.Lang.Object rhs); }

    internal class ListIterator : Java.Lang.Object, IIterator
    {
        private readonly IList<Java.Lang.Object> m_aItems;
        private int m_nNext;
        public ListIterator(IList<Java.Lang.Object> aItems) { m_aItems = aItems; }
        public bool HasNext => m_nNext < m_aItems.Count;
        public Java.Lang.Object Next() => m_aItems[m_nNext++];
    }

    public sealed class UUID : Java.Lang.Object
    {
        private readonly Guid m_oGuid;
        private UUID(Guid oGuid) { m_oGuid = oGuid; }
        public static UUID FromString(string sz) => new UUID(Guid.Parse(sz));
        public override string ToString() => m_oGuid.ToString();
    }

    public sealed class Locale : Java.Lang.Object
    {
        internal readonly CultureInfo m_oCulture;
        private Locale(CultureInfo oCulture) { m_oCulture = oCulture; }
        public static Locale Us { get; } = new Locale(CultureInfo.GetCultureInfo("en-US"));
    }

    public class TimeZone : Java.Lang.Object
    {
        internal TimeZoneInfo m_oZone;
        /// <summary>An unknown id gives GMT, as in Java.</summary>
        public static TimeZone GetTimeZone(string szId)
        {
            try { return new TimeZone { m_oZone = TimeZoneInfo.FindSystemTimeZoneById(szId) }; }
            catch (System.Exception) { return new TimeZone { m_oZone = TimeZoneInfo.Utc }; }
        }
    }

    /// <summary>An instant, as milliseconds since 1970-01-01 UTC.</summary>
    public class Date : Java.Lang.Object
    {
        public Date() : this(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }
        public Date(long nTime) { Time = nTime; }
        public long Time { get; set; }
        internal DateTimeOffset Utc => DateTimeOffset.FromUnixTimeMilliseconds(Time);
    }

    public enum CalendarField { Year = 1, Month = 2, DayOfMonth = 5 }

    /// <summary>A calendar in the local time zone.</summary>
    public class Calendar : Java.Lang.Object
    {
        private Date m_oTime = new Date();
        public static Calendar Instance => new Calendar();
        public Date Time { get => m_oTime; set => m_oTime = value; }
        public int Get(CalendarField eField)
        {
            DateTime oLocal = m_oTime.Utc.LocalDateTime;
            switch (eField)
            {
                case CalendarField.Year: return oLocal.Year;
                case CalendarField.Month: return oLocal.Month - 1;
                // Any field other than Year and Month gives the day of the month in this stub;
                // Java's Calendar returns the field that was asked for.
                default: return oLocal.Day;
            }
        }
    }
}

namespace Java.Text
{
    using Java.Util;

    /// <summary>Java date patterns over .NET formatting (E → ddd/dddd, a → tt).</summary>
    public class SimpleDateFormat : Java.Lang.Object
    {
        private readonly string m_szFormat;
        private readonly CultureInfo m_oCulture;
        public SimpleDateFormat(string szPattern, Locale oLocale)
        {
            m_szFormat = szPattern.Replace("EEEE", "dddd").Replace("EEE", "ddd").Replace("a", "tt");
            m_oCulture = oLocale.m_oCulture;
        }
        public Java.Util.TimeZone TimeZone { get; set; } = new Java.Util.TimeZone { m_oZone = TimeZoneInfo.Local };
        public string Format(Date oDate) => TimeZoneInfo.ConvertTime(oDate.Utc, TimeZone.m_oZone).ToString(m_szFormat, m_oCulture);
        public Date Parse(string sz)
        {
            // Parsing is strict and a mismatch throws FormatException, unlike Java's lenient
            // parse, which throws ParseException.
            DateTime oLocal = DateTime.ParseExact(sz, m_szFormat, m_oCulture);
            DateTimeOffset oAt = new DateTimeOffset(oLocal, TimeZone.m_oZone.GetUtcOffset(oLocal));
            return new Date(oAt.ToUnixTimeMilliseconds());
        }
    }
}

namespace Java.Math
{
    public enum RoundingMode { HalfUp = 4 }

    public class BigDecimal : Java.Lang.Object
    {
        private readonly decimal m_d;
        /// <summary>
        /// The cast keeps at most 15 significant digits, unlike Java, whose BigDecimal(double)
        /// holds the exact binary value of the double.
        /// </summary>
        public BigDecimal(double d) { m_d = (decimal)d; }
        public BigDecimal(string sz) { m_d = decimal.Parse(sz, NumberStyles.Float, CultureInfo.InvariantCulture); }
        private BigDecimal(decimal d, bool _) { m_d = d; }
        /// <summary>
        /// The mode is ignored, and every call rounds half away from zero.
        /// </summary>
        public BigDecimal SetScale(int nScale, RoundingMode eMode) => new BigDecimal(System.Math.Round(m_d, nScale, MidpointRounding.AwayFromZero), true);
        public double DoubleValue() => (double)m_d;
    }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        private readonly byte[] m_aBytes;
        private int m_nPosition;
        public ByteBuffer(byte[] aBytes) { m_aBytes = aBytes; }
        public int Remaining() => m_aBytes.Length - m_nPosition;
        public ByteBuffer Get(byte[] aDst)
        {
            // Reading past the end throws ArgumentException here, not Java's
            // BufferUnderflowException.
            Array.Copy(m_aBytes, m_nPosition, aDst, 0, aDst.Length);
            m_nPosition += aDst.Length;
            return this;
        }
    }
}

// Namespaces the app only imports: a type of each (none is used), so that the namespace exists.
namespace Java.Security { public class MessageDigest : Java.Lang.Object { } }
namespace Javax.Net.Ssl { public class HttpsURLConnection : Java.Lang.Object { } }
namespace Javax.Security.Auth.X500 { public class X500Principal : Java.Lang.Object { } }

namespace Java.Util.Concurrent
{
    public enum TimeUnit { Milliseconds, Seconds }

    public class Semaphore : Java.Lang.Object
    {
        private readonly System.Threading.SemaphoreSlim m_oSemaphore;
        public Semaphore(int nPermits) { m_oSemaphore = new System.Threading.SemaphoreSlim(nPermits); }
        public void Acquire() => m_oSemaphore.Wait();
        public bool TryAcquire(long nTimeout, TimeUnit eUnit) => m_oSemaphore.Wait(TimeSpan.FromMilliseconds(eUnit == TimeUnit.Seconds ? nTimeout * 1000 : nTimeout));
        public void Release() => m_oSemaphore.Release();
    }
}
