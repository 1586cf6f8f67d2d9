/*
 * Loads EtherCAT XML device descriptions from one folder into a catalog of devices and their PDO
 * layouts, then answers lookups against it. Load makes two passes. The first parses each top-level
 * .xml file under size and count limits and records it by file name with its vendor id and SHA-256
 * hash; it also collects devices and their fixed PDOs from EtherCATInfo roots. The second expands
 * each device's Slots against the EtherCATModule files it references, producing modular PDO
 * candidates. Failures of the caught exception kinds become per-file or per-device warnings
 * instead of aborting the load; Match and DescribeObservedPdo then query Devices.
 */
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
namespace EtherCatCommunication;
public sealed class EsiCatalog
{
    public string Folder { get; private set; }
    /// <summary>
    /// A blank setting defaults to "ESI". Paths like "\ESI" or "C:ESI" are rooted but depend on the
    /// current drive or directory, so they are rejected. A fully qualified setting replaces
    /// executableDirectory in Path.Combine, and a relative one resolves beneath it.
    /// </summary>
    public static string ResolveFolder(string setting, string executableDirectory)
    {
        setting = string.IsNullOrWhiteSpace(setting) ? "ESI" : setting;
        if (Path.IsPathRooted(setting) && !Path.IsPathFullyQualified(setting)) throw new ArgumentException("ESI Folder must be relative to the executable or a fully qualified absolute path.");
        return Path.GetFullPath(Path.Combine(executableDirectory, setting));
    }
    /// <summary>
    /// Matches on local name only, so lookups ignore XML namespaces; a null parent or a missing
    /// child yields null, which lets calls chain.
    /// </summary>
    private static XElement? Child(XElement? e, string name) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
    /// <summary>
    /// A missing element gives "" rather than null, and callers test for "" to apply defaults.
    /// </summary>
    private static string Value(XElement? e, string name) => Child(e, name)?.Value.Trim() ?? "";
    private static string BoundText(string text) => text[..Math.Min(512, text.Length)];
    /// <summary>
    /// Prefers the Name tagged LcId 1033 and otherwise takes the first Name, truncated to 512
    /// characters like BoundText.
    /// </summary>
    private static string Name(XElement e) { var n = e.Elements().Where(x => x.Name.LocalName == "Name"); var x = n.FirstOrDefault(x => (string?)x.Attribute("LcId") == "1033") ?? n.FirstOrDefault(); var s = x?.Value.Trim() ?? ""; return s[..Math.Min(512, s.Length)]; }
    /// <summary>
    /// "#x1A00" or "0x1A00" parse as hex (6656), and anything else parses as decimal. Empty or
    /// malformed text throws FormatException, which Load turns into a warning.
    /// </summary>
    private static uint Number(string? text) { text = text?.Trim() ?? ""; return text.StartsWith("#x", StringComparison.OrdinalIgnoreCase) || text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.Parse(text[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) : uint.Parse(text, System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// An absent SafeopOpTimeout gives 500 ms. NumberStyles.None rejects signs, and zero throws.
    /// Valid values are clamped, so 100 becomes 500 and 60000 becomes 30000.
    /// </summary>
    private static int TransitionTimeout(XElement device) { var raw = Value(Child(Child(Child(device, "Info"), "StateMachine"), "Timeout"), "SafeopOpTimeout"); if (string.IsNullOrEmpty(raw)) return 500; if (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0) throw new InvalidDataException("Invalid SafeopOpTimeout."); return Math.Clamp(value, 500, 30000); }
    /// <summary>
    /// True only for "1" or a case-insensitive "true"; a missing attribute counts as false.
    /// </summary>
    private static bool Flag(XAttribute? a) => a?.Value == "1" || string.Equals(a?.Value, "true", StringComparison.OrdinalIgnoreCase);
    public static EsiCatalog Load(string setting, string executableDirectory, CancellationToken cancellation = default)
    {
        var catalog = new EsiCatalog { Folder = ResolveFolder(setting, executableDirectory) };
        // A missing folder yields an empty catalog with a warning, not an exception.
        if (!Directory.Exists(catalog.Folder)) { catalog.Warnings.Add("ESI folder does not exist: " + catalog.Folder); return catalog; }
        // budget sums file sizes across the catalog. modules keeps every parsed root, keyed
        // case-insensitively by file name, for the second pass.
        int files = 0; long budget = 0; var modules = new Dictionary<string, (XElement Root, uint Vendor, string Hash)>(StringComparer.OrdinalIgnoreCase);
        // Subfolders are not scanned. Sorting makes the 1000-file cut and the device order
        // deterministic.
        foreach (var path in Directory.EnumerateFiles(catalog.Folder, "*", SearchOption.TopDirectoryOnly).Where(p => string.Equals(Path.GetExtension(p), ".xml", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            cancellation.ThrowIfCancellationRequested();
            if (++files > 1000) { catalog.Warnings.Add("ESI catalog limited to 1000 XML files."); break; }
            try
            {
                // With these limits, a file over 64 MiB fails alone. Once the running total passes
                // 256 MiB, that file and every later file fail too, because budget keeps growing.
                var length = new FileInfo(path).Length; if (length > 64L << 20 || (budget += length) > 256L << 20) throw new InvalidDataException("ESI exceeds 64 MiB per file / 256 MiB catalog limit");
                // The bytes are read once so the hash covers exactly what was parsed; DTDs are
                // prohibited and external resolution is disabled.
                var bytes = File.ReadAllBytes(path); using var stream = new MemoryStream(bytes); using var xml = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L << 20 });
                var root = XDocument.Load(xml).Root; if (root?.Name.LocalName is not ("EtherCATInfo" or "EtherCATModule")) throw new InvalidDataException("Expected EtherCATInfo or EtherCATModule root");
                var vendor = Number(Value(Child(root, "Vendor") ?? throw new InvalidDataException("Missing Vendor"), "Id"));
                var sourceHash = Convert.ToHexString(SHA256.HashData(bytes)); modules.Add(Path.GetFileName(path), (root, vendor, sourceHash));
                // Module files are kept only so InfoReference elements can resolve to them.
                if (root.Name.LocalName == "EtherCATModule") continue;
                // A missing Descriptions element is an error, but a missing Devices element just
                // yields no devices.
                var devices = Child(Child(root, "Descriptions") ?? throw new InvalidDataException("Missing Descriptions"), "Devices")?.Elements().Where(e => e.Name.LocalName == "Device") ?? Enumerable.Empty<XElement>();
                foreach (var d in devices)
                {
                    // The cap is catalog-wide. Throwing skips the rest of this file, but devices
                    // already added from it remain.
                    if (catalog.Devices.Count >= 10000) throw new InvalidDataException("Catalog device limit reached");
                    var type = Child(d, "Type") ?? throw new InvalidDataException("Missing device Type");
                    // entries counts across all PDOs of one device, not per PDO.
                    var pdos = new List<EsiPdo>(); int entries = 0;
                    foreach (var pe in d.Elements().Where(e => e.Name.LocalName is "RxPdo" or "TxPdo"))
                    {
                        var list = new List<EsiEntry>();
                        // BitLen must be 1..65535, and an absent SubIndex is treated as 0.
                        foreach (var ee in pe.Elements().Where(e => e.Name.LocalName == "Entry")) { if (++entries > 4096) throw new InvalidDataException("Device PDO entry limit reached"); int bits = checked((int)Number(Value(ee, "BitLen"))); if (bits is < 1 or > 65535) throw new InvalidDataException("Invalid PDO bit length"); list.Add(new(Number(Value(ee, "Index")), Number(Value(ee, "SubIndex") == "" ? "0" : Value(ee, "SubIndex")), bits, Name(ee), BoundText(Value(ee, "DataType")))); }
                        // A missing or non-integer Sm attribute becomes -1; TxPdo maps to slave →
                        // master.
                        pdos.Add(new(Number(Value(pe, "Index")), int.TryParse((string?)pe.Attribute("Sm"), out int sm) ? sm : -1, pe.Name.LocalName == "TxPdo" ? "slave → master" : "master → slave", Flag(pe.Attribute("Fixed")), Flag(pe.Attribute("Mandatory")), Name(pe), list.ToArray()));
                    }
                    // When the device has no Name, the Type text serves as its display name.
                    catalog.Devices.Add(new(vendor, Number((string?)type.Attribute("ProductCode")), Number((string?)type.Attribute("RevisionNo")), Name(d) == "" ? BoundText(type.Value) : Name(d), Path.GetFileName(path), sourceHash, pdos.ToArray()) { TypeName = BoundText(type.Value.Trim()), SafeOpTimeoutMilliseconds = TransitionTimeout(d) });
                }
            }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException or FormatException or OverflowException or InvalidDataException) { catalog.Warnings.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }
        // These counters span all devices, so the catalog-wide modular caps hold across the whole
        // second pass.
        int catalogModularEntries = 0, catalogModularPdos = 0;
        foreach (var device in catalog.Devices)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                // Re-finds the first Device in the source file with the same ProductCode and
                // RevisionNo. If none matches, First throws InvalidOperationException, which
                // becomes a warning.
                var record = modules[device.Source]; var slots = Child(Child(Child(record.Root, "Descriptions"), "Devices")!.Elements().First(d => d.Name.LocalName == "Device" && Number((string?)Child(d, "Type")!.Attribute("ProductCode")) == device.Product && Number((string?)Child(d, "Type")!.Attribute("RevisionNo")) == device.Revision), "Slots");
                // A device without Slots keeps whatever ModularPdos it already has; otherwise the
                // slot count must be 1..64.
                if (slots == null) continue; int slotMax = checked((int)Number((string?)slots.Attribute("MaxSlotCount") ?? "0")); int pdoIncrement = checked((int)Number((string?)slots.Attribute("SlotPdoIncrement") ?? "0")); int indexIncrement = checked((int)Number((string?)slots.Attribute("SlotIndexIncrement") ?? "0")); if (slotMax is < 1 or > 64 || pdoIncrement > 65535 || indexIncrement > 65535) throw new InvalidDataException("Unsupported modular slot bounds");
                var modular = new List<EsiPdo>(); int slotEntries = 0;
                foreach (var refElement in record.Root.Elements().Where(e => e.Name.LocalName == "InfoReference"))
                {
                    // The reference must be a bare file name with no directory part. It must also
                    // be loaded, have an EtherCATModule root and carry the device's vendor id.
                    var referenced = refElement.Value.Trim(); if (referenced != Path.GetFileName(referenced) || !modules.TryGetValue(referenced, out var module) || module.Root.Name.LocalName != "EtherCATModule" || module.Vendor != device.Vendor) throw new InvalidDataException("Missing, unsafe or different-vendor module reference: " + BoundText(referenced));
                    // The identity combines the device file hash with the module file hash, so it
                    // changes if either file changes.
                    var moduleIdentity = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(record.Hash + ":" + module.Hash)));
                    foreach (var candidateModule in Child(module.Root, "Modules")?.Elements().Where(e => e.Name.LocalName == "Module") ?? Enumerable.Empty<XElement>())
                    {
                        // A module without a ModuleClass can never equal a Class value, so it
                        // lands in no slot.
                        string? moduleClass = (string?)Child(candidateModule, "Type")?.Attribute("ModuleClass"); var candidateSlots = slots.Elements().Where(e => e.Name.LocalName == "Slot").ToArray(); if (candidateSlots.Length != slotMax || candidateSlots.Any(s => Number((string?)s.Attribute("MaxInstances") ?? "1") != 1)) throw new InvalidDataException("Only explicit single-instance modular slots are supported");
                        for (int slot = 0; slot < slotMax; ++slot)
                        {
                            // A module is instantiated only in slots that list its ModuleClass
                            // among their descendants.
                            if (!candidateSlots[slot].Descendants().Any(e => e.Name.LocalName == "Class" && e.Value.Trim() == moduleClass)) continue;
                            foreach (var pdoElement in candidateModule.Elements().Where(e => e.Name.LocalName is "TxPdo" or "RxPdo"))
                            {
                                // The per-device cap is checked before adding, so at most 4096
                                // candidates are kept.
                                if (modular.Count >= 4096 || ++catalogModularPdos > 16384) throw new InvalidDataException("Modular PDO candidate limit reached (4096 per device / 16384 catalog)");
                                var list = new List<EsiEntry>();
                                foreach (var entryElement in pdoElement.Elements().Where(e => e.Name.LocalName == "Entry")) { if (++slotEntries > 65536 || ++catalogModularEntries > 262144) throw new InvalidDataException("Modular candidate entry limit reached (65536 per device / 262144 catalog)"); int bits = checked((int)Number(Value(entryElement, "BitLen"))); if (bits is < 1 or > 65535) throw new InvalidDataException("Invalid modular PDO bit length"); uint entryIndex = Offset(Child(entryElement, "Index"), indexIncrement); if (entryIndex > 65535) throw new InvalidDataException("Modular object index overflow"); list.Add(new(entryIndex, Number(Value(entryElement, "SubIndex") == "" ? "0" : Value(entryElement, "SubIndex")), bits, Name(entryElement), BoundText(Value(entryElement, "DataType")))); }
                                uint pdoIndex = Offset(Child(pdoElement, "Index"), pdoIncrement); if (pdoIndex > 65535) throw new InvalidDataException("Modular PDO index overflow");
                                modular.Add(new(pdoIndex, int.TryParse((string?)pdoElement.Attribute("Sm"), out int sm) ? sm : -1, pdoElement.Name.LocalName == "TxPdo" ? "slave → master" : "master → slave", false, false, Name(pdoElement), list.ToArray()) { Source = device.Source + ";" + referenced, Sha256 = moduleIdentity });
                                // With DependOnSlot, the index shifts by slot × increment, so
                                // #x1A00 in slot 2 with increment 16 becomes 0x1A20. The checked
                                // addition throws OverflowException, which becomes a warning.
                                uint Offset(XElement? element, int increment) { if (element == null) throw new InvalidDataException("Missing modular index"); uint value = Number(element.Value); return Flag(element.Attribute("DependOnSlot")) ? checked(value + (uint)(slot * increment)) : value; }
                            }
                        }
                    }
                }
                // The list is assigned only after the whole expansion succeeds; any caught failure
                // discards the partial list.
                device.ModularPdos = modular.ToArray();
            } catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException or InvalidOperationException) { catalog.Warnings.Add(device.Source + ": " + ex.Message); }
        }
        return catalog;
    }
    public List<EsiDevice> Devices { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Returns the value only when all inputs agree; an empty sequence also gets the fallback.
    /// </summary>
    internal static string Unanimous(IEnumerable<string> values, string fallback) { var distinct = values.Distinct(StringComparer.Ordinal).ToArray(); return distinct.Length == 1 ? distinct[0] : fallback; }
    /// <summary>
    /// Returns null when no device or more than one device has this identity.
    /// </summary>
    internal EsiDevice? Match(uint vendor, uint product, uint revision) { var matches = Devices.Where(d => d.Vendor == vendor && d.Product == product && d.Revision == revision).ToArray(); return matches.Length == 1 ? matches[0] : null; }
    internal EsiPdo? DescribeObservedPdo(EsiDevice? device, uint index, int sm, EsiEntry[] observed, bool unverifiedIdentity)
    {
        // With a matched device, its fixed and modular PDOs are searched. Without one, every
        // device's modular PDOs are searched only when unverifiedIdentity is set; otherwise
        // nothing matches.
        var candidates = device != null ? device.Pdos.Concat(device.ModularPdos) : unverifiedIdentity ? Devices.SelectMany(d => d.ModularPdos) : Enumerable.Empty<EsiPdo>();
        // Direction comes from the index, and 0x1A00 and above counts as slave → master. Entries
        // must agree in count and order on index, subindex and bit length.
        var matches = candidates.Where(p => p.Index == index && p.SyncManager == sm && p.Direction == (index >= 0x1A00 ? "slave → master" : "master → slave") && p.Entries.Length == observed.Length && p.Entries.Zip(observed).All(pair => pair.First.Index == pair.Second.Index && pair.First.SubIndex == pair.Second.SubIndex && pair.First.BitLength == pair.Second.BitLength)).ToArray();
        if (matches.Length == 0) return null;
        // Names and data types are kept only if every match agrees; data types are compared
        // upper-cased.
        var entries = observed.Select((entry, n) => entry with { Name = Unanimous(matches.Select(p => p.Entries[n].Name), "object 0x" + entry.Index.ToString("X4") + ":" + entry.SubIndex + " (ambiguous module name)"), DataType = Unanimous(matches.Select(p => p.Entries[n].DataType.ToUpperInvariant()), "Unknown") }).ToArray();
        // Modular PDOs carry their own Source, and fixed ones fall back to the device's Source.
        var sources = matches.Select(p => p.Source ?? device?.Source).Where(s => s != null).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        var hashes = matches.Select(p => p.Sha256 ?? device?.Sha256).Where(h => h != null).Distinct(StringComparer.Ordinal).OrderBy(h => h, StringComparer.Ordinal).ToArray();
        // A single hash is kept as is. Several are sorted and hashed together, so the result does
        // not depend on match order.
        return new(index, sm, index >= 0x1A00 ? "slave → master" : "master → slave", false, false, Unanimous(matches.Select(p => p.Name), "PDO 0x" + index.ToString("X4") + " (ambiguous module)"), entries) { Source = string.Join(";", sources), Sha256 = hashes.Length == 1 ? hashes[0] : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(":", hashes)))) };
    }
}
