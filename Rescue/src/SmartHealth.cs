/*
 * Reads health telemetry for one physical drive into a SmartReport and saves that report as a text
 * file. Read checks the drive against DiskInventory, opens it and queries its descriptor. By bus
 * type it then takes either the NVMe health-page path or the failure-prediction and ATA attribute
 * path, with a temperature query as fallback, and adds WMI data for non-NVMe drives. Each parser
 * writes rows, notes and flags into the same report, and most failures become notes instead of
 * ending the read. The inventory is checked again afterwards, so readings from a drive that
 * changed are thrown away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace AlleZa
{
    public static class SmartHealth
    {
        /// <summary>
        /// Control codes passed to DeviceIoControl; QueryProperty serves the descriptor, NVMe and
        /// temperature requests, which differ only in their input buffers.
        /// </summary>
        const uint QueryProperty = 0x002D1400, PredictFailure = 0x002D1100;

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] input, uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);

        /// <summary>
        /// Both helpers go through BitConverter, so they read and write four bytes in the
        /// platform's byte order, which every offset below relies on.
        /// </summary>
        static uint U32(byte[] b, int at) { return BitConverter.ToUInt32(b, at); }
        static void Put(byte[] b, int at, uint n) { Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, at, 4); }

        /// <summary>
        /// Returns only the bytes the driver reported writing, so a 4096-byte buffer filled with
        /// 200 bytes comes back as 200. A failed call throws with the Win32 error, and a count
        /// larger than the buffer is rejected before trimming.
        /// </summary>
        static byte[] Query(SafeFileHandle handle, byte[] request, int length, uint code)
        {
            var response = new byte[length];
            uint bytes;
            if (!DeviceIoControl(handle, code, request, (uint)(request == null ? 0 : request.Length), response, (uint)response.Length, out bytes, IntPtr.Zero))
                throw new IOException("Windows query unavailable (error " + Marshal.GetLastWin32Error() + ").");
            if (bytes > response.Length) throw new IOException("Windows returned an invalid storage descriptor.");
            return response.Take((int)bytes).ToArray();
        }

        /// <summary>
        /// Builds the 560-byte NVMe request. ParseNvmeDescriptor reads back 40 from offset 24 and
        /// 512 from offset 28, so the log spans 48 to 560 and fills the buffer exactly.
        /// </summary>
        internal static byte[] NvmeRequest()
        {
            var r = new byte[560];
            Put(r, 0, 0x32); Put(r, 8, 3); Put(r, 12, 2);
            Put(r, 16, 2); Put(r, 24, 40); Put(r, 28, 512);
            return r;
        }

        /// <summary>
        /// Reads the 4-byte offset stored at position at and returns the NUL-terminated ASCII text
        /// found there, trimmed. Zero means no string. Any other offset must lie past the 36-byte
        /// fixed header and inside the buffer, and a string with no terminator throws.
        /// </summary>
        static string DescriptorString(byte[] b, int at)
        {
            uint offset = U32(b, at);
            if (offset == 0) return "Not reported";
            if (offset < 36 || offset >= b.Length) throw new IOException("Invalid device identity string offset.");
            int end = Array.IndexOf(b, (byte)0, (int)offset);
            if (end < 0) throw new IOException("Unterminated device identity string.");
            return Encoding.ASCII.GetString(b, (int)offset, end - (int)offset).Trim();
        }

        /// <summary>
        /// Validation throws before any device access. After that, each failed query only adds a
        /// note, so a drive that answers nothing still yields a report. Only a rejected source, a
        /// drive missing from the inventory, or a change found after reading ends the call with an
        /// exception.
        /// </summary>
        public static SmartReport Read(RecoverySource source)
        {
            if (source == null || source.IsImage || !Regex.IsMatch(source.Path ?? "", @"^\\\\\.\\PHYSICALDRIVE\d+$", RegexOptions.IgnoreCase))
                throw new IOException("Select a physical drive. Disk images contain no live SMART telemetry.");
            // The drive must still appear with the same path, disk number and identity, so a
            // renumbered or swapped disk is refused instead of reporting another device.
            var current = DiskInventory.Read().SingleOrDefault(x =>
                x.Path.Equals(source.Path, StringComparison.OrdinalIgnoreCase)
                && x.DiskNumber == source.DiskNumber
                && x.Identity == source.Identity);
            if (current == null) throw new IOException("The selected drive changed or disconnected. Refresh the device list.");
            var r = new SmartReport { Source = source.Label, Identity = source.Identity, Model = source.Label, Serial = "Not reported", Firmware = "Not reported" };
            // Stays -1 when the descriptor query fails, which sends the code down the
            // failure-prediction path below.
            int bus = -1;
            // An invalid handle only leaves a note and skips every device query; the WMI and
            // inventory steps after this block still run.
            using (var handle = CreateFile(source.Path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    r.Notes.Add("Windows would not open the device for telemetry (error " + Marshal.GetLastWin32Error() + ")."); }
                else
                {
                try
                {
                    var pq = Query(handle, new byte[12], 4096, QueryProperty);
                    // The descriptor's own size at offset 4 must lie between the 36-byte header
                    // and the returned length. The buffer is then cut to that size, so
                    // DescriptorString rejects string offsets beyond it.
                    if (pq.Length < 36 || U32(pq, 4) > pq.Length || U32(pq, 4) < 36) throw new IOException("Incomplete device descriptor.");
                    pq = pq.Take((int)U32(pq, 4)).ToArray();
                    bus = (int)U32(pq, 28);
                    // Joins the strings at offsets 12 and 16 and drops a leading "Not reported ",
                    // so a missing first string with "XYZ" as the second gives "XYZ".
                    r.Model = (DescriptorString(pq, 12) + " " + DescriptorString(pq, 16)).Replace("Not reported ", "").Trim();
                    r.Firmware = DescriptorString(pq, 20);
                    r.Serial = DescriptorString(pq, 24);
                    r.Transport = bus == 17 ? "NVMe" : bus == 11 ? "SATA" : bus == 3 ? "ATA" : bus == 7 ? "USB" : bus == 8 ? "RAID" : bus == 1 ? "SCSI" : "Windows bus " + bus;
                }
                catch (IOException ex) { r.Notes.Add(ex.Message); }

                if (bus == 17)
                {
                    try { ParseNvmeDescriptor(Query(handle, NvmeRequest(), 560, QueryProperty), r); }
                    catch (IOException ex) { r.Notes.Add("NVMe health log: " + ex.Message); }
                }
                else
                {
                    try
                    {
                        // The 516 bytes are a 4-byte prediction flag followed by a 512-byte block.
                        // The block is parsed as ATA attributes only for the buses labeled ATA and
                        // SATA.
                        var pred = Query(handle, null, 516, PredictFailure);
                        if (pred.Length < 516) throw new IOException("Incomplete SMART prediction response.");
                        r.FailurePredicted = U32(pred, 0) != 0;
                        r.Protocol = "Windows failure prediction";
                        if (bus == 3 || bus == 11)
                        {
                            try { ParseAta(pred.Skip(4).ToArray(), null, r); }
                            catch (IOException ex) { r.Notes.Add("ATA attributes: " + ex.Message); }
                        }
                    }
                    catch (IOException ex) { r.Notes.Add("Failure prediction: " + ex.Message); }
                }
                // Runs only as a fallback, while the temperature still reads "Not reported" after
                // the NVMe or prediction steps.
                if (r.Temperature == "Not reported")
                {
                    try
                    {
                        var treq = new byte[12]; Put(treq, 0, 52);
                        ParseTemperature(Query(handle, treq, 4096, QueryProperty), r);
                    }
                    catch (IOException ex) { r.Notes.Add("Temperature: " + ex.Message); }
                }
                }
            }
            // NVMe drives skip WMI because ParseNvme already filled the report; for other drives
            // WMI can add status and replace ATA rows.
            if (!r.Nvme) ReadWmi(source, r);
            // This second check compares path and identity only; if the drive vanished or changed,
            // everything read is discarded by throwing.
            var afterRead = DiskInventory.Read().SingleOrDefault(x =>
                x.Path.Equals(source.Path, StringComparison.OrdinalIgnoreCase) && x.Identity == source.Identity);
            if (afterRead == null) throw new IOException("The drive changed while reading SMART. These readings were discarded.");
            // HasValue separates "no prediction obtained" from a prediction of false, so a healthy
            // answer alone suppresses this note.
            if (r.Rows.Count == 0 && !r.FailurePredicted.HasValue)
                r.Notes.Add("The device, Windows driver or USB/RAID bridge did not expose supported SMART data. Try a direct connection or the drive manufacturer's utility.");
            return r;
        }

        /// <summary>
        /// The instance must equal the device ID or be the ID plus an underscore and digits only.
        /// With pnp "ABC", "ABC_0" and "abc_12" match, while "ABC_X", "ABC_" and "ABCD_0" do not.
        /// </summary>
        internal static bool MatchesInstance(string instance, string pnp)
        {
            if (string.IsNullOrWhiteSpace(instance) || string.IsNullOrWhiteSpace(pnp)) return false;
            return instance.Equals(pnp, StringComparison.OrdinalIgnoreCase)
                || instance.StartsWith(pnp + "_", StringComparison.OrdinalIgnoreCase)
                   && Regex.IsMatch(instance.Substring(pnp.Length + 1), @"^\d+$");
        }

        /// <summary>
        /// Lists every object of the class in root\wmi with a five-second timeout and keeps those
        /// whose InstanceName matches, each as a name-to-value dictionary. Each object is disposed
        /// after its properties are copied.
        /// </summary>
        static List<Dictionary<string, object>> WmiRows(string className, string pnp)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\wmi"),
                new ObjectQuery("SELECT * FROM " + className),
                new EnumerationOptions { Timeout = TimeSpan.FromSeconds(5), ReturnImmediately = true }))
            using (var objects = searcher.Get())
            {
                foreach (ManagementObject o in objects)
                using (o)
                {
                    string instance = Convert.ToString(o["InstanceName"]);
                    if (!MatchesInstance(instance, pnp)) continue;
                    var values = new Dictionary<string, object>();
                    foreach (PropertyData p in o.Properties) values[p.Name] = p.Value;
                    rows.Add(values);
                }
            }
            return rows;
        }

        static void ReadWmi(RecoverySource source, SmartReport r)
        {
            // The part of the identity before the first '|' serves as the device ID. A null
            // identity becomes an empty string, which MatchesInstance rejects, so no rows are
            // found.
            string pnp = (source.Identity ?? "").Split('|')[0];
            try
            {
                var status = WmiRows("MSStorageDriver_FailurePredictStatus", pnp);
                // Exactly one status row is required, so readings from a different disk that also
                // matches are never merged in.
                if (status.Count != 1) { r.Notes.Add("No unique matching WMI SMART instance; no readings were borrowed from another disk."); return; }
                var row = status[0];
                if (!row.ContainsKey("Active") || row["Active"] == null || !Convert.ToBoolean(row["Active"]))
                { r.Notes.Add("The matched WMI SMART provider is inactive."); return; }
                // ORed with any earlier result, so a failure predicted by either DeviceIoControl
                // or WMI stays predicted.
                if (row.ContainsKey("PredictFailure") && row["PredictFailure"] != null)
                    r.FailurePredicted = (r.FailurePredicted ?? false) || Convert.ToBoolean(row["PredictFailure"]);
                string instance = Convert.ToString(row["InstanceName"]);
                r.Protocol = r.Rows.Count > 0 ? r.Protocol + " + WMI status" : "WMI SMART status";

                // Data and thresholds are filtered to the exact instance name of the status row,
                // not just the prefix match.
                var data = WmiRows("MSStorageDriver_FailurePredictData", pnp)
                    .Where(x => Convert.ToString(x["InstanceName"]) == instance).ToList();
                byte[] thresholds = null;
                // Threshold failures are caught separately, so the attributes are still parsed,
                // only without thresholds.
                try
                {
                    var tr = WmiRows("MSStorageDriver_FailurePredictThresholds", pnp)
                        .Where(x => Convert.ToString(x["InstanceName"]) == instance).ToList();
                    if (tr.Count == 1) thresholds = tr[0]["VendorSpecific"] as byte[];
                }
                catch (Exception ex) { r.Notes.Add("SMART thresholds unavailable: " + ex.Message); }
                // ParseAta replaces any ATA rows added earlier in Read; its exceptions reach the
                // outer catch below as a WMI note.
                if (data.Count == 1) ParseAta(data[0]["VendorSpecific"] as byte[], thresholds, r);
            }
            catch (Exception ex) { r.Notes.Add("WMI SMART unavailable: " + ex.Message); }
        }

        /// <summary>
        /// Rows added here show dashes for current, worst and threshold, which only ATA attributes
        /// fill. Any severity other than None also marks the whole report as a warning.
        /// </summary>
        static void Add(SmartReport r, string id, string name, string value, string note = "", HealthSeverity severity = HealthSeverity.None)
        {
            r.Rows.Add(new SmartRow { Id = id, Name = name, Value = value, Current = "—", Worst = "—", Threshold = "—", Note = note, Severity = severity });
            if (severity != HealthSeverity.None) r.Warning = true;
        }

        /// <summary>
        /// Copies 16 little-endian bytes into a 17-byte buffer whose top byte stays zero, so
        /// BigInteger reads them as unsigned. Sixteen 0xFF bytes give 2^128 - 1, not -1, and 01
        /// followed by zeros gives "1".
        /// </summary>
        internal static string UInt128(byte[] b, int at)
        {
            var local = new byte[17];
            Buffer.BlockCopy(b, at, local, 0, 16);
            return new BigInteger(local).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The header must repeat the request: 48 in the first two fields, and 3 and 2 at offsets 8
        /// and 12. The log starts 8 bytes after the offset at 24 and must fit in the buffer; only
        /// its first 512 bytes are parsed.
        /// </summary>
        internal static void ParseNvmeDescriptor(byte[] b, SmartReport r)
        {
            if (b == null || b.Length < 48 || U32(b, 0) != 48 || U32(b, 4) != 48 || U32(b, 8) != 3
                || U32(b, 12) != 2)
                throw new IOException("Invalid NVMe descriptor header.");
            uint offset = U32(b, 24), length = U32(b, 28);
            if (offset < 40 || length < 512 || offset + 8UL + length > (ulong)b.Length)
                throw new IOException("NVMe log is truncated or outside its response.");
            var log = b.Skip(checked((int)offset + 8)).Take(512).ToArray();
            ParseNvme(log, r);
        }

        /// <summary>
        /// Rejects pages of the wrong size, pages that are all zero or all 0xFF, and spare fields
        /// (bytes 3 and 4) above 100.
        /// </summary>
        public static void ParseNvme(byte[] b, SmartReport r)
        {
            if (b == null || b.Length != 512 || b.All(x => x == 0) || b.All(x => x == 255) || b[3] > 100 || b[4] > 100)
                throw new IOException("Invalid or empty NVMe health page.");
            r.Nvme = true; r.Protocol = "NVMe SMART / health log 0x02";
            r.FailurePredicted = b[0] != 0;
            // Set before the rows, so later Add calls can only raise it. A wear byte of 95 leaves
            // this false, but the Caution endurance row then sets it true.
            r.Warning = b[0] != 0 || b[5] >= 100 || b[3] < b[4] || UInt128(b, 160) != "0";
            Add(r, "00", "Critical warning", "0x" + b[0].ToString("X2"), b[0] == 0 ? "No critical warning reported" : "Device reports one or more critical warnings", b[0] != 0 ? HealthSeverity.Critical : HealthSeverity.None);
            string[] warnings = {
                "Available spare below threshold", "Temperature threshold warning",
                "Reliability degraded", "Media is read only",
                "Volatile-memory backup failure", "Persistent-memory region warning",
                "Reserved warning bit 6", "Reserved warning bit 7" };
            // Adds one note per set bit of the critical-warning byte; 0x05 adds the texts for bits
            // 0 and 2.
            for (int bit = 0; bit < 8; bit++) if ((b[0] & (1 << bit)) != 0) r.Notes.Add(warnings[bit] + ".");

            // Zero and 0xFFFF mean no reading. Otherwise the value is converted from Kelvin, so
            // 300 gives 26.85, printed to one decimal.
            int kelvin = BitConverter.ToUInt16(b, 1);
            if (kelvin > 0 && kelvin != ushort.MaxValue)
                r.Temperature = (kelvin - 273.15).ToString("F1", CultureInfo.InvariantCulture) + " °C";
            Add(r, "01", "Composite temperature", r.Temperature, "", (b[0] & 2) != 0 ? HealthSeverity.Critical : HealthSeverity.None);
            Add(r, "03", "Available spare", b[3] + " %", "Threshold " + b[4] + " %", b[3] < b[4] ? HealthSeverity.Critical : HealthSeverity.None);
            r.Wear = b[5] + " % used"; Add(r, "05", "Estimated endurance used", r.Wear, "Manufacturer estimate; can exceed 100%. Review at 90% used; not a failure prediction.", b[5] >= 90 ? HealthSeverity.Caution : HealthSeverity.None);
            string[] names = { "Data units read", "Data units written", "Host read commands", "Host write commands", "Controller busy minutes", "Power cycles", "Power-on hours", "Unsafe shutdowns", "Media / data integrity errors", "Error log entries" };
            // Row IDs are the hex offsets of the 16-byte counters: i = 0 at 32 becomes "20",
            // power-on hours at 128 becomes "80", and integrity errors at 160 becomes "A0".
            for (int i = 0; i < names.Length; i++) Add(r, (32 + i * 16).ToString("X2"), names[i], UInt128(b, 32 + i * 16), i < 2 ? "One unit represents 512,000 bytes" : (i == 9 ? "Historical log entries are not necessarily media failures" : (i == 8 ? "Device-reported data integrity errors; preserve important files" : "")), (i == 8 && UInt128(b, 160) != "0") ? HealthSeverity.Critical : HealthSeverity.None);
            r.PowerOnHours = UInt128(b, 128);
            if (UInt128(b, 160) != "0") r.Notes.Add("The device reports media/data integrity errors. Review the drive and preserve important data.");
            if (b[5] >= 100) r.Notes.Add("The manufacturer-estimated endurance usage has reached or exceeded 100%.");
            // Up to eight more sensors, two bytes each from offset 200, use the same zero and
            // 0xFFFF sentinels as the composite value.
            for (int s = 0; s < 8; s++)
            {
                int k = BitConverter.ToUInt16(b, 200 + s * 2);
                if (k != 0 && k != ushort.MaxValue)
                    Add(r, (200 + s * 2).ToString("X2"), "Temperature sensor " + (s + 1), (k - 273.15).ToString("F1", CultureInfo.InvariantCulture) + " °C");
            }
        }

        /// <summary>
        /// The first two-byte word must be neither zero nor 0xFFFF, and all 512 bytes must sum to a
        /// multiple of 256.
        /// </summary>
        static bool AtaBlock(byte[] b)
        {
            return b != null && b.Length == 512 && BitConverter.ToUInt16(b, 0) != 0 && BitConverter.ToUInt16(b, 0) != ushort.MaxValue
                && b.Sum(x => (int)x) % 256 == 0;
        }

        static string AtaName(int id)
        {
            switch (id)
            {
                case 1: return "Read error rate";
                case 3: return "Spin-up time";
                case 4: return "Start/stop count";
                case 5: return "Reallocated sectors/blocks";
                case 9: return "Power-on time (vendor units)";
                case 12: return "Power cycles";
                case 187: return "Reported uncorrectable errors";
                case 188: return "Command timeouts";
                case 190: return "Airflow temperature (vendor encoded)";
                case 194: return "Temperature (vendor encoded)";
                case 196: return "Reallocation events";
                case 197: return "Pending sectors / ECC count";
                case 198: return "Offline uncorrectable count";
                case 199: return "Interface CRC errors";
                case 241: return "Host writes (vendor units)";
                case 242: return "Host reads (vendor units)";
                default: return "Vendor-specific attribute";
            }
        }

        /// <summary>
        /// Both blocks hold 30 entries of 12 bytes starting at offset 2. In data, entry byte 0 is
        /// the ID, byte 3 the current value, byte 4 the worst and bytes 5–10 the raw counter; in
        /// thresholds, byte 1 holds the limit. Zero IDs are empty slots, and repeated IDs throw.
        /// </summary>
        internal static void ParseAta(byte[] data, byte[] thresholds, SmartReport r)
        {
            if (!AtaBlock(data)) throw new IOException("ATA SMART data failed length, revision or checksum validation.");
            var limits = new Dictionary<int, int>();
            if (thresholds != null)
            {
                // Invalid thresholds are not fatal; the attributes are listed without thresholds,
                // so none can be flagged as exhausted.
                if (!AtaBlock(thresholds)) { r.Notes.Add("Threshold data failed validation; no threshold-based all-clear is inferred."); }
                else for (int o = 2; o < 362; o += 12) if (thresholds[o] != 0)
                    {
                        if (limits.ContainsKey(thresholds[o])) throw new IOException("Duplicate SMART threshold identifier.");
                        limits[thresholds[o]] = thresholds[o + 1];
                    }
            }
            var parsed = new List<SmartRow>(); var attributeIds = new HashSet<int>();
            bool bad = false;
            for (int i = 2; i < 362; i += 12)
            {
                int id = data[i];
                if (id == 0) continue;
                if (!attributeIds.Add(id)) throw new IOException("Duplicate SMART attribute identifier.");
                // Raw bytes are little-endian, so 05 01 00 00 00 00 gives 261, shown as "261
                // (0x000000000105)".
                ulong raw = 0; for (int n = 0; n < 6; n++) raw |= (ulong)data[i + 5 + n] << (8 * n);
                int threshold;
                // Thresholds of 0 and 255 are ignored. With a threshold of 36, a current value of
                // 36 or below marks the attribute exhausted and Critical.
                bool hasThreshold = limits.TryGetValue(id, out threshold) && threshold > 0 && threshold < 255;
                bool exhausted = hasThreshold && data[i + 3] <= threshold;
                // A nonzero raw value for IDs 5, 187, 188, 196, 197, 198 or 199 is flagged; 187,
                // 197 and 198 rate Critical, the rest Caution.
                bool rawIssue = raw > 0 && new[] { 5, 187, 188, 196, 197, 198, 199 }.Contains(id);
                bad |= exhausted || rawIssue;
                HealthSeverity severity = exhausted || (raw > 0 && new[] { 187, 197, 198 }.Contains(id)) ? HealthSeverity.Critical : (rawIssue ? HealthSeverity.Caution : HealthSeverity.None);
                parsed.Add(new SmartRow {
                    Id = id.ToString("X2"), Name = AtaName(id), Value = raw.ToString(CultureInfo.InvariantCulture) + " (0x" + raw.ToString("X12") + ")",
                    Current = data[i + 3].ToString(), Worst = data[i + 4].ToString(), Threshold = hasThreshold ? threshold.ToString() : "—",
                    Severity = severity,
                    Note = exhausted ? "At or below reported threshold" : (rawIssue ? "Nonzero raw indicator — check vendor meaning; historical count, not a current sector test" : "Raw value and units are vendor-specific")
                });
            }
            if (parsed.Count == 0) throw new IOException("No ATA SMART attributes were present.");
            // Drops rows from an earlier ParseAta call, whose notes always contain "vendor" or
            // "threshold", so the WMI pass replaces the DeviceIoControl pass. Temperature rows
            // have empty notes and stay.
            r.Rows.RemoveAll(x => (x.Note != null && (x.Note.Contains("vendor") || x.Note.Contains("threshold"))));
            r.Rows.AddRange(parsed);
            r.Warning |= bad; r.Protocol = "ATA SMART attributes";
            if (bad) r.Notes.Add("One or more ATA indicators merit review. Attribute meanings are model-specific; a raw nonzero count is not a universal failure diagnosis.");
        }

        /// <summary>
        /// The size at offset 4 must be at least 24 and within the buffer. The count at offset 12
        /// must be 1 to 64, with every 16-byte entry from offset 24 inside that size, so two
        /// sensors need 56 bytes.
        /// </summary>
        internal static void ParseTemperature(byte[] b, SmartReport r)
        {
            if (b == null || b.Length < 24 || U32(b, 0) < 24 || U32(b, 4) > b.Length || U32(b, 4) < 24)
                throw new IOException("Invalid temperature descriptor.");
            int count = BitConverter.ToUInt16(b, 12);
            if (count < 1 || count > 64 || 24 + 16 * count > U32(b, 4))
                throw new IOException("Invalid temperature sensor bounds.");
            for (int i = 0; i < count; i++)
            {
                int at = 24 + i * 16;
                int id = BitConverter.ToUInt16(b, at);
                int c = BitConverter.ToInt16(b, at + 2);
                if (c == short.MinValue) continue;
                // The first valid sensor fills the report temperature, and a sensor with ID 0
                // overrides it whenever it appears; entries holding short.MinValue are skipped.
                if (r.Temperature == "Not reported" || id == 0) r.Temperature = c + " °C";
                Add(r, "T" + id, "Windows temperature sensor " + id, c + " °C");
            }
        }

        /// <summary>
        /// Refuses a report whose identity differs from the source's, then requires a full local
        /// path with no reparse points and an existing folder. For a physical drive,
        /// Safety.AssertSeparate gets the source disk number and the disks under the folder before
        /// anything is written.
        /// </summary>
        public static string Save(SmartReport report, RecoverySource source, string parent)
        {
            if (report == null || source == null || report.Identity != source.Identity)
                throw new IOException("The SMART report does not match the selected device.");
            parent = Path.GetFullPath(parent);
            Safety.RequireLocalPath(parent);
            Safety.RejectReparsePoints(parent);
            if (!Directory.Exists(parent)) throw new IOException("Choose an existing local report folder.");
            if (!source.IsImage) Safety.AssertSeparate(source.DiskNumber, Safety.PhysicalDisks(parent));
            // The timestamp plus eight hex characters of a new GUID keeps two saves in the same
            // second from sharing a folder.
            string folder = Path.Combine(parent, "SMART-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            // The caller receives the new folder path, not the file path.
            File.WriteAllText(Path.Combine(folder, "smart-report.txt"), report.ReportText(), Encoding.UTF8);
            return folder;
        }
    }
}
