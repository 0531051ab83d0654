/*
 * Unit tests for the NORROREX helper library, one class per helper. They cover hashing and 3DES
 * encryption, FastSurface's pixel buffer, size and significant-digit formatting, the observable
 * collection's change events, and the Parallel helpers. They also cover XML and JSON persistence,
 * process launch through the shell, property listing, property-based sorting and filtering, and
 * the PE linker timestamp. Each test builds its own inputs and checks exact outputs. FormatTests
 * pins the thread culture to invariant, and ParallelTests restores the static task count it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NORROREX.Library;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void HashesAreHexOfTheirBytes()
        {
            // Fixed hex digests of "abc" check both algorithms and that the string forms are
            // lower-case hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Encryption.GetSHA256String("abc"));
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Encryption.GetMD5String("abc"));
            // The MD5 byte form, formatted with "x2", must equal the string form, which ties the
            // two methods together.
            Assert.Equal(Encryption.GetMD5String("abc"), string.Concat(Encryption.GetMD5Key("abc").Select(b => b.ToString("x2"))));
            // SHA-256 yields 32 bytes, 256 bits.
            Assert.Equal(32, Encryption.GetSHA256Key("abc").Length);
        }

        [Fact]
        public void TripleDesRoundTripsAndRejectsAWrongKey()
        {
            // The string overload's ciphertext must differ from the plain text and must decrypt
            // with the same passphrase.
            string cipher = Encryption.Encrypt("secret", "Hello, 3DES!");
            Assert.NotEqual("Hello, 3DES!", cipher);
            Assert.Equal("Hello, 3DES!", Encryption.Decrypt("secret", cipher));
            // Non-ASCII text checks that the string overloads keep every character across the
            // round trip.
            Assert.Equal("你好, café", Encryption.Decrypt("secret", Encryption.Encrypt("secret", "你好, café")));

            byte[] data = Encoding.UTF8.GetBytes("bytes too");
            byte[] encrypted = Encryption.Encrypt("secret", data);
            Assert.Equal(data, Encryption.Decrypt("secret", encrypted));
            // Decrypting with another passphrase is expected to throw a CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => Encryption.Decrypt("other", encrypted));
        }
    }

    public class FastSurfaceTests
    {
        [Fact]
        public void PixelsShowInTheBitmap()
        {
            // Four by three pixels, 12 in all.
            using (FastSurface surface = new FastSurface(4, 3))
            {
                surface.Clear(Color.Blue);
                surface.SetPixel(1, 2, Color.Red);
                // (3, 0) is in range, so the unchecked setter and getter must behave like the
                // checked ones.
                surface.SetPixelUnchecked(3, 0, Color.Lime);

                Assert.Equal(Color.Red.ToArgb(), surface.GetPixel(1, 2));
                Assert.Equal(Color.Lime.ToArgb(), surface.GetPixelUnchecked(3, 0));
                // Buffer is row-major, so index 11 is y * width + x = 2 * 4 + 3, the last pixel,
                // still blue from Clear.
                Assert.Equal(Color.Blue.ToArgb(), surface.Buffer[11]);
                // Bitmap must show the pixels written through the surface, with no other call in
                // between.
                Assert.Equal(Color.Red.ToArgb(), surface.Bitmap.GetPixel(1, 2).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), surface.Bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void ClearFillsEveryPixelOfAnOddSizedSurface()
        {
            // Nine pixels, an odd count, check that Clear reaches the final pixel.
            using (FastSurface surface = new FastSurface(3, 3))
            {
                surface.Clear(Color.White);
                Assert.All(surface.Buffer, p => Assert.Equal(Color.White.ToArgb(), p));
            }
        }

        [Fact]
        public void CheckedAccessRejectsEveryOutOfRangeIndex()
        {
            using (FastSurface surface = new FastSurface(4, 3))
            {
                // Negative and too-large values of x and y are refused for reads and writes. The
                // final assert shows that no refused SetPixel changed the buffer, which starts as
                // zeros.
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.GetPixel(-1, 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.GetPixel(4, 0));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.GetPixel(0, -1));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.GetPixel(0, 3));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.SetPixel(-1, 1, Color.Red));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.SetPixel(0, 3, Color.Red));
                Assert.Throws<ArgumentOutOfRangeException>(() => surface.SetPixel(1, -1, Color.Red));
                Assert.All(surface.Buffer, p => Assert.Equal(0, p));
            }
        }
    }

    public class FormatTests
    {
        [Fact]
        public void FormatSizePicksTheUnit()
        {
            // Pinned to the invariant culture so the decimal separator is a dot.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("0 bytes", Format.FormatSize(0, 3));
            Assert.Equal("1023 bytes", Format.FormatSize(1023, 3));
            // Units step by 1024: 1536 / 1024 = 1.5 KB, and 1.234 TB at 3 significant digits is
            // 1.23 TB. 1023 stays in bytes, and a negative size stays in bytes as -2048.
            Assert.Equal("1.5 KB", Format.FormatSize(1536, 3));
            Assert.Equal("1 MB", Format.FormatSize(1048576, 3));
            Assert.Equal("2.5 GB", Format.FormatSize(2.5 * 1073741824, 3));
            Assert.Equal("1.23 TB", Format.FormatSize(1.234 * Math.Pow(2, 40), 3));
            Assert.Equal("-2048 bytes", Format.FormatSize(-2048, 3));
        }

        [Fact]
        public void RoundToSigDigitsHandlesZeroAndNegatives()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            // Rounds to n significant digits: 1234.5 to 2 gives 1200, and 0.0045678 to 3 gives
            // 0.00457. The third argument of each assert is the decimal precision of the
            // comparison.
            Assert.Equal(1200, Format.RoundToSigDigits(1234.5, 2), 9);
            Assert.Equal(0.00457, Format.RoundToSigDigits(0.0045678, 3), 12);
            // The test expects zero to come back as 0.
            Assert.Equal(0, Format.RoundToSigDigits(0, 3));
            Assert.Equal(-1200, Format.RoundToSigDigits(-1234.5, 2), 9);
            // The formatted form shows only the significant digits: pi to 3 digits is "3.14".
            Assert.Equal("3.14", Format.FormatSigDigits(Math.PI, 3));
        }

        [Fact]
        public void CleanInvalidXmlCharsDropsLoneSurrogatesAndControls()
        {
            // Tab and newline are kept, while U+0001 and U+0000 are dropped.
            Assert.Equal("a\tb\nc", Format.CleanInvalidXmlChars("a\tb\u0001\nc\u0000"));
            // A high surrogate followed by a low one is a valid pair and is kept. Either half on
            // its own is removed, as are U+FFFE and U+FFFF.
            Assert.Equal("x\uD83D\uDE00y", Format.CleanInvalidXmlChars("x\uD83D\uDE00y"));
            Assert.Equal("xy", Format.CleanInvalidXmlChars("x\uD83Dy"));
            Assert.Equal("xy", Format.CleanInvalidXmlChars("x\uDE00y"));
            Assert.Equal("ok", Format.CleanInvalidXmlChars("o\uFFFEk\uFFFF"));
        }
    }

    public class ObservableCollectionTests
    {
        [Fact]
        public void EachChangeIsReported()
        {
            // Used through the interface, so the events checked are the ones the interface
            // exposes.
            IObservableCollection<string> list = new ObservableCollection<string>();
            List<NotifyCollectionChangedEventArgs> changes = new List<NotifyCollectionChangedEventArgs>();
            List<string> properties = new List<string>();
            list.CollectionChanged += (s, e) => changes.Add(e);
            list.PropertyChanged += (s, e) => properties.Add(e.PropertyName);

            list.Add("a");
            list.Add("b");
            list.Insert(0, "c");
            Assert.Equal(new[] { "c", "a", "b" }, list.ToArray());
            // Each Add reports the index the item went to: 0 and 1 for the appends, 0 for the
            // insert at the front.
            Assert.Equal(new[] { 0, 1, 0 }, changes.Select(e => e.Index).ToArray());
            Assert.All(changes, e => Assert.Equal(NotifyCollectionChangedAction.Add, e.Action));
            // Only the first two property names are checked: Count, then the indexer's name
            // Item[].
            Assert.Equal(new[] { "Count", "Item[]" }, properties.Take(2).ToArray());

            // Replacing an item is expected to report Update, with the new item and its index.
            list[1] = "d";
            Assert.Equal(NotifyCollectionChangedAction.Update, changes.Last().Action);
            Assert.Equal("d", changes.Last().Item);
            Assert.Equal(1, changes.Last().Index);

            Assert.True(list.Remove("d"));
            Assert.Equal(NotifyCollectionChangedAction.Remove, changes.Last().Action);
            Assert.Equal("d", changes.Last().Item);

            list.Clear();
            Assert.Empty(list);
            Assert.Equal(NotifyCollectionChangedAction.Reset, changes.Last().Action);
            // Three adds, one update, one remove and one reset make six events, one per change.
            Assert.Equal(6, changes.Count);
        }

        [Fact]
        public void RemoveAtRemovesTheItemAtTheIndex()
        {
            // With "a" at both ends, removing index 2 must take the last "a" and not the first
            // match.
            ObservableCollection<string> list = new ObservableCollection<string>(new List<string> { "a", "b", "a" });
            NotifyCollectionChangedEventArgs change = null;
            list.CollectionChanged += (s, e) => change = e;

            list.RemoveAt(2);

            Assert.Equal(new[] { "a", "b" }, list.ToArray());
            Assert.Equal(NotifyCollectionChangedAction.Remove, change.Action);
            Assert.Equal(2, change.Index);
        }

        [Fact]
        public void ChangingTheCollectionInsideAHandlerIsRefusedWithTwoHandlers()
        {
            ObservableCollection<int> list = new ObservableCollection<int>();
            // With a single handler, changing the list inside the event is allowed. Adding 1
            // triggers adding 2, and the chain stops there because the next item is 2.
            list.CollectionChanged += (s, e) => { if ((int)e.Item == 1) list.Add(2); };
            list.Add(1);
            Assert.Equal(new[] { 1, 2 }, list.ToArray());

            list.CollectionChanged += (s, e) => { };
            // Once a second handler is attached, the same change made inside a handler is expected
            // to throw.
            Assert.Throws<InvalidOperationException>(() => list.Add(1));
        }
    }

    public class ParallelTests
    {
        [Fact]
        public void ForAndForEachRunEachItemOnceAndBackgroundRuns()
        {
            // NumberOfParallelTasks is static, so it is saved here and restored in finally.
            int saved = NORROREX.Library.Parallel.NumberOfParallelTasks;
            NORROREX.Library.Parallel.NumberOfParallelTasks = 4;
            try
            {
                int[] forHits = new int[13];
                // For runs from 3 up to but not including 13, so indices 0 to 2 stay 0 and 3 to 12
                // are hit once each. Interlocked keeps concurrent increments from being lost.
                NORROREX.Library.Parallel.For(3, 13, i => Interlocked.Increment(ref forHits[i]));
                Assert.Equal(new int[3], forHits.Take(3).ToArray());
                Assert.All(forHits.Skip(3), n => Assert.Equal(1, n));

                int[] eachHits = new int[50];
                NORROREX.Library.Parallel.ForEach(Enumerable.Range(0, 50), i => Interlocked.Increment(ref eachHits[i]));
                Assert.All(eachHits, n => Assert.Equal(1, n));

                int few = 0;
                // Two items, fewer than the four tasks, still run once each: 5 + 7 = 12.
                NORROREX.Library.Parallel.ForEach(new[] { 5, 7 }, i => Interlocked.Add(ref few, i));
                Assert.Equal(12, few);
                // A null source is expected to do nothing, since the action would throw if it ran.
                NORROREX.Library.Parallel.ForEach<int>(null, i => { throw new InvalidOperationException(); });
            }
            finally
            {
                NORROREX.Library.Parallel.NumberOfParallelTasks = saved;
            }

            string seen = null;
            // Background returns the thread it starts and passes the argument to the action.
            Thread thread = NORROREX.Library.Parallel.Background<string>(s => seen = s, "param");
            Assert.True(thread.Join(10000));
            Assert.Equal("param", seen);
        }
    }

    public class PersistTests
    {
        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void XmlRoundTripsAndJsonIsWritten()
        {
            MemoryStream ms = new MemoryStream();
            Persist.ToXML(ms, new Sample { Name = "disk", Count = 3 });
            // The stream is rewound so FromXML reads from the start of what ToXML wrote.
            ms.Position = 0;
            Sample back = Persist.FromXML<Sample>(ms);
            Assert.Equal("disk", back.Name);
            Assert.Equal(3, back.Count);

            StringWriter sw = new StringWriter();
            Persist.ToJSON(sw, new Sample { Name = "cpu \"0\"", Count = 2 });
            // The expected JSON is compact, with Name before Count and the quotes inside Name
            // escaped with backslashes.
            Assert.Equal("{\"Name\":\"cpu \\\"0\\\"\",\"Count\":2}", sw.ToString());
        }
    }

    public class ProcessLaunchTests
    {
        [Fact]
        public void StartRunsTheProgramThroughTheShell()
        {
            string marker = Path.Combine(Path.GetTempPath(), "launch-" + Guid.NewGuid().ToString("N"));
            // The shell command writes a marker file in the temp folder, so the file's content
            // shows the process ran.
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh", "-c \"echo started > " + marker + "\"");
            using (Process p = ProcessLaunch.Start(psi))
            {
                // Start is expected to set UseShellExecute on the ProcessStartInfo the caller
                // passed in.
                Assert.True(psi.UseShellExecute);
                // Waiting for exit lets the file be complete before it is read.
                Assert.True(p.WaitForExit(10000));
            }
            Assert.Equal("started", File.ReadAllText(marker).Trim());
            File.Delete(marker);
        }
    }

    public class PropertyInfoEngineTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Size { get; set; }
            public string WriteOnly { set { } }
            public static int Shared { get; set; }
        }

        [Fact]
        public void ReadableInstancePropertiesAreListed()
        {
            IList<PropertyInfo> infos = PropertyInfoEngine.GetProperties(typeof(Item));
            // Only Name and Size are expected, since the write-only and static properties are left
            // out; names are sorted because reflection's property order is not fixed.
            Assert.Equal(new[] { "Name", "Size" }, infos.Select(p => p.Name).OrderBy(n => n).ToArray());

            // The generic form maps each property through the given function.
            IList<string> presented = PropertyInfoEngine.GetProperties<string>(typeof(Item), p => p.Name + ":" + p.PropertyType.Name);
            Assert.Equal(new[] { "Name:String", "Size:Int32" }, presented.OrderBy(n => n).ToArray());
            // object has no public instance properties, so the list is empty.
            Assert.Empty(PropertyInfoEngine.GetProperties(typeof(object)));
        }
    }

    public class SortUtilsTests
    {
        public class Row
        {
            public string Name { get; set; }
            public int Size { get; set; }
            public string Kind { get; set; }
        }

        /// <summary>
        /// Each row has a different position in the Name, Size and Kind orders, so each sort gives
        /// a distinct string.
        /// </summary>
        private static readonly Row[] Rows =
        {
            new Row { Name = "b", Size = 2, Kind = "file" },
            new Row { Name = "c", Size = 1, Kind = "dir" },
            new Row { Name = "a", Size = 3, Kind = "file" },
        };

        [Fact]
        public void PropertyComparerSortsAndReverses()
        {
            SortUtils.PropertyComparer<Row> bySize = new SortUtils.PropertyComparer<Row>("Size");
            // By Size ascending: c (1), b (2), a (3).
            Assert.Equal("cba", string.Concat(SortUtils.SortedArray(Rows, bySize).Select(r => r.Name)));

            bySize.Reversed = true;
            Assert.Equal("abc", string.Concat(SortUtils.SortedArray(Rows, bySize).Select(r => r.Name)));
            // With Reversed set, the non-generic IComparer must reverse too, so b (2) comes before
            // c (1) with a negative result.
            Assert.True(((System.Collections.IComparer)bySize).Compare(Rows[0], Rows[1]) < 0);

            // A null comparer is expected to keep the input order.
            Assert.Equal("bca", string.Concat(SortUtils.SortedArray(Rows, null).Select(r => r.Name)));

            Row[] unnamed = { new Row { Name = "b" }, new Row(), new Row { Name = "a" }, new Row() };
            SortUtils.PropertyComparer<Row> byName = new SortUtils.PropertyComparer<Row>("Name");
            // Rows with a null Name are expected before the named ones.
            Assert.Equal(new[] { null, null, "a", "b" }, SortUtils.SortedArray(unnamed, byName).Select(r => r.Name));
        }

        [Fact]
        public void SortedArrayKeepsOnlyRowsMatchingEveryFilter()
        {
            SortUtils.PropertyComparer<Row> byName = new SortUtils.PropertyComparer<Row>("Name");
            // Filters pair property names with values, and a row is kept only if all of them
            // match. Kind = file keeps a and b, and adding Size = 2 leaves b.
            Row[] files = SortUtils.SortedArray(Rows, byName, new[] { "Kind" }, new object[] { "file" });
            Assert.Equal("ab", string.Concat(files.Select(r => r.Name)));

            Row[] one = SortUtils.SortedArray(Rows, byName, new[] { "Kind", "Size" }, new object[] { "file", 2 });
            Assert.Equal("b", string.Concat(one.Select(r => r.Name)));
        }
    }

    public class AssemblyUtilsTests
    {
        [Fact]
        public void LinkerTimestampIsTheBuildTime()
        {
            string path = typeof(AssemblyUtilsTests).Assembly.Location;
            DateTime linked = AssemblyUtils.RetrieveLinkerTimestamp(path);
            // The link time may be up to 10 minutes before the file's last write time, or up to a
            // minute after it.
            Assert.InRange((File.GetLastWriteTimeUtc(path) - linked).TotalMinutes, -1, 10);
        }
    }
}
