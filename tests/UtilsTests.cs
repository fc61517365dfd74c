/*
 * Tests Utils both as built and as a byte-patched copy that carries a UUID, covering saving the
 * UUID, reading build information and the copy-and-hash helper. The patched copy is made once,
 * lazily, on first use, and its Utils type is reached only through reflection. The two types are
 * therefore separate, and calls on one do not touch the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace EpicPenWebInstaller.Tests
{
    public class UtilsTests
    {
        static readonly Guid StampedUUID = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

        /// <summary>
        /// A copy of the built assembly with the UUID stamped in as distribution does: the flag's
        /// bit 0 set and the UUID in the last 16 bytes of the layout that follows the magic.
        /// </summary>
        static readonly Lazy<Type> StampedUtils = new Lazy<Type>(() =>
        {
            var bytes = File.ReadAllBytes(typeof(Utils).Assembly.Location);
            var magic = Guid.Parse("c7291d04-cad9-4735-92f1-56cece4ecaee").ToByteArray();
            // Single requires the 16-byte marker to occur exactly once, and the range bound keeps
            // the 48 bytes from the marker onward inside the file. The flag byte is at offset 16
            // and the UUID at offsets 32 to 47.
            int at = Enumerable.Range(0, bytes.Length - 48).Single(i => bytes.Skip(i).Take(16).SequenceEqual(magic));
            bytes[at + 16] |= 1;
            StampedUUID.ToByteArray().CopyTo(bytes, at + 32);
            var copy = Path.Combine(Path.GetTempPath(), $"stamped.{Guid.NewGuid()}.exe");
            File.WriteAllBytes(copy, bytes);
            return Assembly.LoadFile(copy).GetType("EpicPenWebInstaller.Utils");
        });

        [Fact]
        public async Task TrySaveUUIDWritesOnlyTheStampedUUID()
        {
            var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // On Unix, LocalApplicationData is taken from XDG_DATA_HOME, so pointing it at a fresh
            // folder makes sure no saved file exists yet.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Epic Pen Services", "webinstaller.uuid.bin");

            Assert.Null(Utils.ReadUUID());
            // The unstamped build carries no UUID, so saving must write nothing.
            await Utils.TrySaveUUID();
            Assert.False(File.Exists(saved));

            await (Task)StampedUtils.Value.GetMethod("TrySaveUUID").Invoke(null, null);
            Assert.Equal(StampedUUID.ToByteArray(), File.ReadAllBytes(saved));
        }

        [Fact]
        public void GetBuildInfoReturnsTheShippedValuesAndStampedUUID()
        {
            var info = Utils.GetBuildInfo();
            Assert.Equal(new[] { "0", "stable", "0000000", "1.0.0.0", "main", "0" },
                new[] { info.buildId, info.channel, info.gitSHA, info.version, info.branchName, info.buildNumber });
            Assert.Equal(new DateTimeOffset(2026, 8, 1, 0, 0, 0, TimeSpan.Zero), info.buildDate);
            Assert.Null(info.uuid);

            // dynamic reads uuid from the patched copy's info object, whose type differs from the
            // one the unpatched Utils returns.
            dynamic stamped = StampedUtils.Value.GetMethod("GetBuildInfo").Invoke(null, null);
            Assert.Equal(StampedUUID, (Guid?)stamped.uuid);
        }

        class Recorder : IProgress<long>
        {
            public readonly List<long> Reports = new List<long>();
            public void Report(long value) => Reports.Add(value);
        }

        [Fact]
        public async Task CopyToAndHashAsyncCopiesHashesAndReportsRunningTotals()
        {
            var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
            var destination = new MemoryStream();
            var progress = new Recorder();
            // With 10000 bytes and a 4096-byte buffer, the copy runs in chunks of 4096, 4096 and
            // 1808. Each report is the running total, giving 4096, 8192 and 10000.
            var hash = await Utils.CopyToAndHashAsync(new MemoryStream(data), destination, true, progress, bufferSize: 4096);
            Assert.Equal(SHA512.Create().ComputeHash(data), hash);
            Assert.Equal(data, destination.ToArray());
            Assert.Equal(new long[] { 4096, 8192, 10000 }, progress.Reports);

            destination = new MemoryStream();
            // An empty source must still produce the hash of zero bytes and leave the destination
            // empty.
            hash = await Utils.CopyToAndHashAsync(new MemoryStream(), destination, true, new Recorder());
            Assert.Equal(SHA512.Create().ComputeHash(new byte[0]), hash);
            Assert.Equal(0, destination.Length);

            // Passing false as the third argument makes the method return null instead of a hash.
            Assert.Null(await Utils.CopyToAndHashAsync(new MemoryStream(data), new MemoryStream(), false, new Recorder()));
        }
    }
}
