/*
 * Downloads the newest standalone installer for this machine's architecture, optionally checks its
 * SHA-512 against a response header, verifies its Authenticode signature and signer subject, then
 * launches it with this process's arguments. DownloadAndRunLatestInstaller drives the flow,
 * calling GetInstallerAssemblyDownloadURL, CopyToAndHashAsync and IsSignedByQuaneVio in that order
 * and reporting through caller callbacks. ReadUUID pulls an optional identifier from an embedded
 * resource, which TrySaveUUID copies to local application data and GetBuildInfo attaches to
 * embedded build metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace EpicPenWebInstaller
{
    class Utils
    {
        /// <summary>
        /// Read by DownloadAndRunLatestInstaller to decide whether to parse the Digest header and
        /// hash the download; that method reassigns it from the response host.
        /// </summary>
        static bool verifyFileHash = false;
        /// <summary>
        /// Returns the SHA-512 of all copied bytes, or null when calculateHash is false. Hashing
        /// lags one chunk so the last chunk goes to TransformFinalBlock: with chunks A, B, C, A is
        /// hashed on pass two, B on pass three, C at the end. An empty source yields the hash of
        /// zero bytes.
        /// </summary>
        public static async Task<byte[]> CopyToAndHashAsync(Stream source, Stream destination, bool calculateHash, IProgress<long> progress, System.Threading.CancellationToken cancellationToken = default, int bufferSize = 4096)
        {
            byte[] buffer = new byte[bufferSize];
            byte[] previousBuffer = new byte[bufferSize];
            int previousRead = 0;
            long totalRead = 0;

            SHA512 sha512 = SHA512.Create();

            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                // The write is started but not awaited yet, so hashing the previous chunk and
                // reporting progress overlap with it.
                var task = destination.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                if (calculateHash && previousRead > 0)
                {
                    sha512.TransformBlock(previousBuffer, 0, previousRead, previousBuffer, 0);
                }
                cancellationToken.ThrowIfCancellationRequested();
                totalRead += bytesRead;
                progress.Report(totalRead);
                if (calculateHash)
                {
                    // The chunk is copied aside for hashing on the next pass, since the next read
                    // overwrites buffer.
                    buffer.CopyTo(previousBuffer, 0);
                    previousRead = bytesRead;
                }
                // Awaiting here keeps the next read from overwriting buffer while the write still
                // uses it.
                await task;
            }

            if (calculateHash)
            {
                sha512.TransformFinalBlock(previousBuffer, 0, previousRead);
                return sha512.Hash;
            }

            return null;
        }

        public class BuildInfo {
            public string buildId { get; set; }
            public string channel { get; set; }
            public string gitSHA { get; set; }
            public string version { get; set; }
            public DateTimeOffset buildDate { get; set; }
            public string branchName { get; set; }
            public string buildNumber { get; set; }
            public Guid? uuid { get; set; }
        }

        /// <summary>
        /// Parses the embedded build JSON by hand, so only a flat object of string values works:
        /// the text is split on commas, each pair at its first colon, with the value assumed to
        /// start two characters after it. For example "version": "1.2.3" yields version and 1.2.3
        /// once quotes are trimmed. A missing key throws KeyNotFoundException and a repeated key
        /// makes Add throw.
        /// </summary>
        public static BuildInfo GetBuildInfo()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string buildInfoPath = "EpicPenWebInstaller.buildInfo.generated.json";
            var uuid = ReadUUID();

            using (var jsonEmbeddedResource = asm.GetManifestResourceStream(buildInfoPath))
            using (var jsonStreamReader = new StreamReader(jsonEmbeddedResource))
            {
                // Skipping use of System.Text.JSON due to complexity of parsing nested structs with C#
                var jsonFileContents = jsonStreamReader.ReadToEnd();
                var keyValuePairs = jsonFileContents.Trim().Trim('{', '}').Split(',').Select(str =>
                {
                    int firstColon = str.Trim().IndexOf(':');
                    return new string[] { str.Trim().Substring(0, firstColon), str.Trim().Substring(firstColon + 2, str.Trim().Length - firstColon - 2) };
                }).ToArray();
                var dict = new Dictionary<string, string>();
                foreach (var keyValuePair in keyValuePairs)
                {
                    dict.Add(keyValuePair[0].Trim('\"'), keyValuePair[1].Trim('\"'));
                }
                var buildInfo = new BuildInfo()
                {
                    buildId = dict["buildId"],
                    channel = dict["channel"],
                    gitSHA = dict["gitSHA"],
                    version = dict["version"],
                    buildDate = DateTimeOffset.Parse(dict["buildDate"]),
                    branchName = dict["branchName"],
                    buildNumber = dict["buildNumber"],
                    uuid = uuid
                };

                return buildInfo;
            }
        }

        private const ushort IMAGE_FILE_MACHINE_ARM64 = 0xAA64;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);
        
        /// <summary>
        /// Asks Windows for the native machine type, so an x64 process emulated on ARM64 still
        /// reports ARM64; systems lacking IsWow64Process2 fall back to false, meaning x64.
        /// </summary>
        private static bool IsArm64Machine()
        {
            try
            {
                return IsWow64Process2(Process.GetCurrentProcess().Handle, out var _, out var nativeMachine)
                    && nativeMachine == IMAGE_FILE_MACHINE_ARM64;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        private const UInt32 WTD_UI_NONE = 2;
        private const UInt32 WTD_REVOKE_NONE = 0;
        private const UInt32 WTD_CHOICE_FILE = 1;
        private const UInt32 WTD_STATEACTION_IGNORE = 0x0;

        // based on Paint.NET's implementation, which itself is based upon
        // https://stackoverflow.com/a/9953601

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WINTRUST_DATA pWVTData);

        // https://docs.microsoft.com/en-gb/windows/win32/api/wintrust/ns-wintrust-wintrust_file_info
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public UInt32 cbStruct;
            [MarshalAs(UnmanagedType.LPTStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        // https://docs.microsoft.com/en-gb/windows/win32/api/wintrust/ns-wintrust-wintrust_data
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        // https://docs.microsoft.com/en-gb/windows/win32/seccrypto/wintrust-action-generic-verify-v2
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        /// <summary>
        /// Each of these subject attributes must appear exactly once in the signing certificate
        /// with exactly this value.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] ExpectedSignerSubject =
            new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("CN", "QuaneVio Limited"),
                new KeyValuePair<string, string>("O", "QuaneVio Limited"),
                new KeyValuePair<string, string>("C", "IE"),
                new KeyValuePair<string, string>("SERIALNUMBER", "700489"),
            };

        /// <summary>
        /// Returns true only if WinVerifyTrust accepts the file's signature and the signer subject
        /// matches ExpectedSignerSubject. The file-info struct is marshalled into unmanaged memory
        /// because WINTRUST_DATA points to it through pFile.
        /// </summary>
        private static bool IsSignedByQuaneVio(String filePath)
        {
            IntPtr fileInfoMemory = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO()
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                    pcwszFilePath = filePath,
                };
                Marshal.StructureToPtr<WINTRUST_FILE_INFO>(fileInfo, fileInfoMemory, false);

                try
                {
                    var wintrustData = new WINTRUST_DATA()
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                        dwUIChoice = WTD_UI_NONE,
                        fdwRevocationChecks = WTD_REVOKE_NONE,
                        dwUnionChoice = WTD_CHOICE_FILE,
                        pFile = fileInfoMemory,
                        dwStateAction = WTD_STATEACTION_IGNORE,
                    };
                    // A window handle of -1 tells WinVerifyTrust there is no interactive user; any
                    // non-zero result rejects the file.
                    var trustResult = WinVerifyTrust(
                        new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref wintrustData);
                    if (trustResult != 0)
                    {
                        return false;
                    }
                }
                finally
                {
                    // Frees the path string allocated by StructureToPtr; it must run before the
                    // block itself is freed below.
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoMemory);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfoMemory);
            }

            // if we get here then the signed file has a valid trust chain and
            // all good. However just to be paranoid we'll check that the
            // signature actually matches the identity we expect.
            using (X509Certificate2 certificate = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(filePath)))
            {
                // One RDN per line, split at the first equals sign into a case-insensitive lookup,
                // so a subject CN=A, O=A, C=IE gives keys CN, O and C with one value each.
                var subject = certificate.SubjectName.Decode(
                    X500DistinguishedNameFlags.DoNotUsePlusSign |
                    X500DistinguishedNameFlags.UseNewLines)
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(rdn => rdn.Split(new[] { '=' }, 2))
                    .Where(parts => parts.Length == 2)
                    .ToLookup(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);
                // A missing attribute has Count 0 and a repeated one Count 2, so both fail; values
                // compare case-sensitively.
                return ExpectedSignerSubject.All(
                    expected => subject[expected.Key].Count() == 1 && subject[expected.Key].First() == expected.Value);
            }
        }
        /// <summary>
        /// Raised in this order: before the request, when a success response starts downloading,
        /// and after the installer process starts.
        /// </summary>
        public enum InstallerDownloadStatus
        {
            Requested,
            Downloading,
            Completed
        }

        /// <summary>
        /// Both the automatic and the manual download use this address, carrying the architecture
        /// and this assembly's version.
        /// </summary>
        private static string GetInstallerAssemblyDownloadURL()
        {
            bool isArm64 = IsArm64Machine();
            var arch = isArm64 ? "arm64" : "x64";
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return $"https://distribution.product.example/win/{arch}/stable/standalone?client=webInstaller&clientVersion={currentVersion}";
        }
        // Read the UUID embedded in the binary
        // and persisted to Epic Pen Services/webinstaller.uuid.bin on run.
        public static Guid? ReadUUID()
        {
            var uuidMagic = Guid.Parse("c7291d04-cad9-4735-92f1-56cece4ecaee");
            Guid uuid = Guid.Empty;
            bool isSet = false;
            // The resource is read as a 16-byte marker, an 8-byte flag word whose lowest bit marks
            // the UUID as set, 8 skipped bytes, then the 16-byte UUID; a shorter resource throws.
            using (var embeddedResource = Assembly.GetExecutingAssembly().GetManifestResourceStream("EpicPenWebInstaller.uuid.bin"))
            using (var reader = new BinaryReader(embeddedResource))
            {
                var readUUIDMagic = new Guid(reader.ReadBytes(16));
                isSet = (reader.ReadUInt64() & 1) != 0;
                reader.ReadUInt64();
                uuid = new Guid(reader.ReadBytes(16));
            }
            return isSet ? uuid : null;
        }

        // Write the UUID to Epic Pen Services so other Epic Pen software can read the UUID from a single location
        public static async Task TrySaveUUID()
        {
            // Nothing is written without a UUID; otherwise File.Create replaces any earlier file
            // with the 16 raw GUID bytes.
            var uuid = ReadUUID();
            if (uuid != null)
            {
                var folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Epic Pen Services");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                var uuidFileName = "webinstaller.uuid.bin";
                using (var file = File.Create(Path.Combine(folderPath, uuidFileName)))
                {
                    await file.WriteAsync(uuid.Value.ToByteArray(), 0, 16);
                }
            }
        }

        /// <summary>
        /// Any failure throws to the caller: a non-success response, a hash mismatch or a failed
        /// signature check each raise an Exception, and a signature failure deletes the downloaded
        /// file first.
        /// </summary>
        public static async Task DownloadAndRunLatestInstaller(Action<InstallerDownloadStatus> status, Action<double> progress)
        {
            // A fresh GUID per run gives each download its own temp file name.
            var sessionUUID = Guid.NewGuid();
            long fileSize;

            // Sets TLS 1.2 for the whole process before the client sends anything.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var httpClient = new HttpClient())
            {
                 httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue()
                 {
                     NoCache = true
                 };

                status(InstallerDownloadStatus.Requested);
                progress(0.1);

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // instead of buffered.
                var response = await httpClient.GetAsync(GetInstallerAssemblyDownloadURL(), HttpCompletionOption.ResponseHeadersRead);
                // Hashing stays on only if it was already on and the request host does not end
                // with blob.core.windows.net.
                verifyFileHash = !response.RequestMessage.RequestUri.Host.EndsWith("blob.core.windows.net") && verifyFileHash;

                // This runs before the status check, so with hashing on, a missing Digest header
                // throws even for an error response.
                string responseSHA512 = verifyFileHash ? response.Headers.GetValues("Digest").First().Split(',').First(str => str.StartsWith("id-sha-512")).Split('=').Skip(1).First() : null;
                progress(0.14);
                if (response.IsSuccessStatusCode)
                {
                    status(InstallerDownloadStatus.Downloading);
                    progress(0.18);

                    String filePath = Path.Combine(Path.GetTempPath(), $"ep.setup.{sessionUUID}.exe");
                    using (var file = File.Create(filePath))
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // ContentLength.Value throws if the server sends no Content-Length, since
                        // the size drives progress.
                        fileSize = response.Content.Headers.ContentLength.Value;
                        var hash = await CopyToAndHashAsync(stream, file, verifyFileHash, new Progress<long>(p =>
                        {
                            // Download fills 0.2 to 1.0: 50 of 100 MB gives 0.2 + 0.5 * 0.8 = 0.6.
                            progress(0.2 + (double)p / fileSize * 0.8);
                        }), bufferSize: 1024 * 1024 * 8);
                        if (verifyFileHash) {
                            // Upper-case hex without dashes, for a string comparison with the
                            // header value.
                            string downloadHash = BitConverter.ToString(hash).Replace("-", String.Empty).ToUpperInvariant();
                            if (!(responseSHA512==downloadHash)) {
                                throw new Exception("File hashes did not match");
                            }
                        }
                        progress(1.0);
                    }
                    // The signature is checked after the file stream is closed, so WinVerifyTrust
                    // sees the complete file.
                    if (!IsSignedByQuaneVio(filePath))
                    {
                        File.Delete(filePath);
                        throw new Exception("Downloaded installer is not validly signed by QuaneVio Limited");
                    }

                    // Passes this process's arguments, its own path first, plus --webInstaller;
                    // any holding a space, tab or quote is wrapped in quotes with inner quotes
                    // backslash-escaped, so C:\My Dir becomes "C:\My Dir".
                    Process.Start(filePath, String.Join(" ", Environment.GetCommandLineArgs().Append("--webInstaller")
                        .Select(arg => arg.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0 ? "\"" + arg.Replace("\"", "\\\"") + "\"" : arg)));

                    // Raised only after Process.Start returns; the window closes on it.
                    status(InstallerDownloadStatus.Completed);
                }
                else
                {
                    throw new Exception($"Error downloading installer - {response.ReasonPhrase}");
                }
            }
        }
        
        public static void OpenURL(String URL)
        {
            Process.Start(URL);
        }

        public static void DownloadStandaloneInstallerManually()
        {
            OpenURL(GetInstallerAssemblyDownloadURL());
        }


    }
}
