/*
 * Builds a machine-specific key from hardware identifiers read through WMI, the IP Helper adapter
 * table and the .NET network interface list, and supplies file, XML key and signature helpers
 * alongside it. ComputeHardwareKey takes one identifier from the chain QuerySystemId,
 * QueryDiskSerial, QuerySerialNumber, then adds a string-table suffix and optional KeyPrefix,
 * passes the text through EncryptToBase64, samples its bytes and groups them with separators. The
 * hardware queries, apart from QueryAdapterAddress and QueryWmiProperty, keep their answer in a
 * static cache behind a static flag, so later calls in the process reuse the first result.
 * QueryMacId and QueryNicId also fill knownMacHashes and knownNicHashes as a side effect, and
 * IsKnownMacHash and IsKnownNicHash only see entries those calls have already added. The hardware
 * queries catch their own failures and yield empty strings, while the file, key and WMI-instance
 * helpers let exceptions reach the caller.
 */
#pragma warning disable 1591

namespace Licensing
{
    using System;
    using System.Management;
    using System.Collections;
    using System.Runtime;
    using System.Runtime.InteropServices;
    using System.Management.Instrumentation;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.ComponentModel;
    using System.Linq;

    internal partial class MachineKeyLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// Produces the key in the static SerialNumber field and also returns it, so the field
        /// holds the finished key after each call. The order matters: identifier, suffix, prefix,
        /// EncryptToBase64, byte sampling, outer wrapping strings, then four separator inserts.
        /// </summary>
        internal static string ComputeHardwareKey()
        {
            // Cleared first so that text left over from an earlier call cannot leak into this one,
            // even when every query below fails.
            SerialNumber = "";
            // A stored hardwareSerial of at least 29 characters is used verbatim and no hardware is
            // queried.
            if (hardwareSerial != null && hardwareSerial.Length >= 29)
                SerialNumber = hardwareSerial;
            else
            {
                // The next query runs only when the previous one throws. An empty string returned
                // without an exception is kept as the identifier, and QuerySystemId catches its
                // own errors internally.
                try
                {
                    SerialNumber = QuerySystemId();
                }
                catch
                {
                    try
                    {
                        SerialNumber = QueryDiskSerial();
                    }
                    catch
                    {
                        try
                        {
                            SerialNumber = QuerySerialNumber();
                        }
                        catch
                        {
                            // With all three queries failing, the key is still built, from the
                            // suffix and prefix alone.
                            SerialNumber = "";
                        }
                    }
                }
            }

            // The suffix is appended before the prefix is prepended, so the prefix sits at the
            // very front of the text handed to EncryptToBase64.
            SerialNumber += TextResources.StringTable.GetString(1848);
            if (KeyPrefix.Length > 0)
                SerialNumber = KeyPrefix + SerialNumber;
            // The encrypted text is turned into UTF-16 little-endian bytes, and the loop below
            // reads the first 16 of them. For ASCII text such as Base64, that means the first 8
            // characters, each giving its code byte followed by a zero byte. Fewer than 8
            // characters leaves fewer than 16 bytes, and keyBytes[i] then throws
            // IndexOutOfRangeException.
            SerialNumber = EncryptToBase64(SerialNumber);
            var keyBytes = Encoding.Unicode.GetBytes(SerialNumber);
            SerialNumber = "";
            // Each sampled byte is formatted with the same string-table format that the MAC and
            // NIC hash keys use, and the pieces are concatenated with no separator.
            for (var i = 0; i < 16; i++)
                SerialNumber += keyBytes[i].ToString(TextResources.StringTable.GetString(1714));
            // Wrapping strings are added before the inserts, so the insert positions below count
            // the leading string's characters.
            SerialNumber = TextResources.StringTable.GetString(1836) + SerialNumber +
                           TextResources.StringTable.GetString(1842);
            // Each insert works on the string already lengthened by the previous one, so positions
            // 14, 19 and 24 include the separators placed before them. The string must be at least
            // 24 characters long by the last insert, or Insert throws ArgumentOutOfRangeException.
            SerialNumber = SerialNumber.Insert(9, TextResources.StringTable.GetString(60));
            SerialNumber = SerialNumber.Insert(14, TextResources.StringTable.GetString(60));
            SerialNumber = SerialNumber.Insert(19, TextResources.StringTable.GetString(60));
            SerialNumber = SerialNumber.Insert(24, TextResources.StringTable.GetString(60));
            return SerialNumber;
        }

        /// <summary>
        /// Returns WriteTextViaKernel's result unchanged, including its 33 when WriteFile reports
        /// failure, and 0 when any exception is thrown, for example from CreateFile marshalling or
        /// the string lookup.
        /// </summary>
        internal static uint WriteLicenseFile(string folder, string fileName, string content)
        {
            try
            {
                var bytesWritten = WriteTextViaKernel(content, folder, fileName);
                return bytesWritten;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Any exception, including the one ReadTextViaKernel throws when the file cannot be
        /// opened, becomes an empty string, so a caller cannot tell a missing file from an empty
        /// one.
        /// </summary>
        internal static string ReadLicenseFile(string folder, string fileName)
        {
            try
            {
                return ReadTextViaKernel(folder, fileName);
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Builds a LicenseKeyData of the given size and loads its parameters from the XML text.
        /// Malformed XML or a key that does not fit makes FromXmlString throw, and nothing here
        /// catches it.
        /// </summary>
        internal static LicenseKeyData LoadRsaKey(string xmlString, int keySize)
        {
            var key = new LicenseKeyData(keySize);
            key.FromXmlString(xmlString);
            return key;
        }

        /// <summary>
        /// Passes straight through to VerifyData with no additional checks on the inputs; any
        /// exception from it reaches the caller.
        /// </summary>
        internal static bool VerifySignature(LicenseKeyData rsa, byte[] rgb, byte[] rgbSignature)
        {
            return rsa.VerifyData(rgb, rgbSignature);
        }

        internal static byte[] ReadAllFileBytes(string fileName)
        {
            byte[] data;
            // FileShare.Read lets other readers open the file at the same time but makes writers
            // wait or fail while it is open. A missing file throws FileNotFoundException to the
            // caller.
            using (FileStream oFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int offset = 0;
                // The length is cast to int, so files of 2 GB or more do not fit this buffer size.
                var totalCount = (int)oFileStream.Length;
                data = new byte[totalCount];
                // Stream.Read may return fewer bytes than requested, so reading continues until
                // the whole length is filled, or throws when the file ends first.
                while (totalCount > 0)
                {
                    var read = oFileStream.Read(data, offset, totalCount);
                    // A zero-byte read before the buffer is full means the file shrank after its
                    // length was taken. Throwing here stops the loop from spinning forever on a
                    // file that no longer has the bytes.
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                    totalCount -= read;
                }
            }

            return data;
        }

        public static void WriteAllFileBytes(string fileName, byte[] data)
        {
            // FileMode.Create truncates an existing file or creates a new one, so whatever was
            // there before is fully replaced by data.
            using (FileStream oFileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                oFileStream.Write(data, 0, data.Length);
            }
        }

        static string ReadTextViaKernel(string folder, string fileName)
        {
            // Opens the existing file named by folder, a string-table separator and fileName, with
            // the access and share flags held in the static fields passed here. The openExisting
            // flag means no file is created when it is absent.
            var hFile = CreateFile(folder + TextResources.StringTable.GetString(1932) + fileName, signBitMask, fileShareRead, IntPtr.Zero, openExisting, 0,
                IntPtr.Zero);

            // uint.MaxValue marks a failed open. The exception carries the folder, and
            // ReadLicenseFile turns it into "".
            if (hFile != uint.MaxValue)
            {
                // Only the low 32 bits of the size are taken, since the high-part pointer is
                // IntPtr.Zero, and the buffer is sized from that value.
                var fileSize = GetFileSize(hFile, IntPtr.Zero);
                var data = new byte[fileSize];
                UInt32 nBytesRead = 0;
                ReadFile(hFile, // file to read
                    data, // data array buffer pointer
                    fileSize, // size of data in file to read
                    ref nBytesRead, // returns num of bytes read
                    IntPtr.Zero); // not using overlapped IO

                // The handle is closed before decoding, so the later conversion cannot leave it
                // open.
                CloseHandle(hFile);
                // ASCII decoding turns any byte above 0x7F into '?', so the text is only exact for
                // plain ASCII content.
                return Encoding.ASCII.GetString(data, 0, data.Length);
            }
            else
                throw new Exception(folder);
        }

        static uint WriteTextViaKernel(string content, string folder, string fileName)
        {
            uint nBytesWritten = 0;
            // Characters outside ASCII become '?' in the bytes written, matching the ASCII
            // decoding in ReadTextViaKernel.
            var data = Encoding.ASCII.GetBytes(content);
            // The createAlways disposition replaces any existing file with this content, so a
            // write always starts from an empty file.
            var hFile = CreateFile(folder + TextResources.StringTable.GetString(1932) + fileName, genericWrite, fileShareWrite, IntPtr.Zero, createAlways,
                0,
                IntPtr.Zero);

            // A failed CreateFile shows up here as WriteFile returning false on the invalid
            // handle, so both failures lead to the 33 result.
            var isWritten = WriteFile(hFile, data, (uint)data.Length, ref nBytesWritten, IntPtr.Zero);
            CloseHandle(hFile);
            if (!isWritten)
                return 33;
            return nBytesWritten;
        }

        /// <summary>
        /// Returns a cached identifier from one WMI property. It tries a ManagementObjectSearcher
        /// query first and, only if that path throws, a ManagementClass instance list. In either
        /// path the first instance with a non-empty value wins.
        /// </summary>
        static string QuerySerialNumber()
        {
            if (!isSerialNumberQueried)
            {
                try
                {
                    string biosSerialNumber;
                    biosSerialNumber = string.Empty;

                    var searcher = new ManagementObjectSearcher(
                        TextResources.StringTable.GetString(1938));
                    var search = searcher.Get();
                    // Instances whose value is null make ToString throw; the inner catch skips
                    // them, and the loop moves on to the next instance.
                    foreach (ManagementObject share in search.OfType<ManagementObject>())
                        if (biosSerialNumber == string.Empty)
                        {
                            try
                            {
                                biosSerialNumber =
                                    share[TextResources.StringTable.GetString(2020)]
                                        .ToString();
                                if (biosSerialNumber.Length == 0)
                                    biosSerialNumber = string.Empty;
                                else
                                    break;
                            }
                            catch
                            {
                            }
                        }

                    // Stored only after the loop, so an exception during enumeration leaves the
                    // cache untouched and sends control to the ManagementClass fallback instead.
                    cachedSerialNumber = biosSerialNumber;
                }
                catch
                {
                    try
                    {
                        string _biosSerialNumber;
                        _biosSerialNumber = string.Empty;

                        var biosMgmtClass =
                            new ManagementClass(TextResources.StringTable.GetString(2046));
                        var instances = biosMgmtClass.GetInstances();
                        foreach (ManagementObject value in instances)
                            if (_biosSerialNumber == string.Empty)
                            {
                                try
                                {
                                    _biosSerialNumber =
                                        value.Properties[
                                                TextResources.StringTable.GetString(2020)]
                                            .Value
                                            .ToString();
                                    if (_biosSerialNumber.Length == 0)
                                        _biosSerialNumber = string.Empty;
                                    else
                                        break;
                                }
                                catch
                                {
                                }
                            }

                        cachedSerialNumber = _biosSerialNumber;
                    }
                    catch
                    {
                    }
                }

                // Set after both attempts, so a machine where both fail is not queried again;
                // later calls return whatever cachedSerialNumber already holds.
                isSerialNumberQueried = true;
            }

            if (cachedSerialNumber == string.Empty)
                cachedSerialNumber = "";
            return cachedSerialNumber;
        }

        /// <summary>
        /// Sets its flag before querying, so a failure is cached too and never retried. The result
        /// concatenates three property values from one WMI class.
        /// </summary>
        static string QuerySystemId()
        {
            if (!isSystemIdQueried)
            {
                isSystemIdQueried = true;
                try
                {
                    var managementObjectCollection1 = GetWmiInstances(
                        TextResources.StringTable.GetString(2080));
                    // Each ReadFirstProperty call walks the collection on its own, so the three
                    // parts can come from different instances when an earlier instance lacks one
                    // property. ReadFirstProperty catches enumeration errors itself, so those
                    // become empty parts instead of reaching the catch below.
                    cachedSystemId = ReadFirstProperty(managementObjectCollection1,
                                    TextResources.StringTable.GetString(2114)) +
                                ReadFirstProperty(managementObjectCollection1,
                                    TextResources.StringTable.GetString(2132)) +
                                ReadFirstProperty(managementObjectCollection1,
                                    TextResources.StringTable.GetString(2160));
                }
                catch
                {
                }

                if (cachedSystemId == string.Empty)
                    cachedSystemId = "";
            }

            return cachedSystemId;
        }

        /// <summary>
        /// Returns a cached adapter address. The IP Helper result from QueryAdapterAddress is used
        /// when non-empty, and WMI is consulted only when it comes back empty.
        /// </summary>
        static string QueryAdapterMac()
        {
            if (!isAdapterMacQueried)
            {
                try
                {
                    var serno = QueryAdapterAddress();
                    if (serno.Length == 0)
                    {
                        serno = string.Empty;
                        var mgmtClass =
                            new ManagementClass(
                                TextResources.StringTable.GetString(2188));
                        var instances = mgmtClass.GetInstances();
                        foreach (ManagementObject item in instances)
                        {
                            // Stops at the first instance that produced a value, so later adapters
                            // never replace it.
                            if (!(serno == string.Empty)) break;
                            try
                            {
                                // The instance must have a true boolean flag and a non-empty
                                // address. A flag that is not a bool makes the cast throw, and the
                                // catch then skips that instance.
                                if (item[TextResources.StringTable.GetString(2258)] != null &&
                                    (bool)item[TextResources.StringTable.GetString(2258)] &&
                                    item[TextResources.StringTable.GetString(2280)] != null &&
                                    item[TextResources.StringTable.GetString(2280)]
                                        .ToString().Length > 0
                                )
                                {
                                    // Upper-casing and removing the separator string make this
                                    // value take the same form as QueryAdapterAddress's output and
                                    // PhysicalAddress.ToString.
                                    serno = item[TextResources.StringTable.GetString(2280)]
                                        .ToString().ToUpper();
                                    serno = serno.Replace(
                                        TextResources.StringTable.GetString(1932), "");
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    cachedAdapterMac = serno;
                }
                catch
                {
                }

                // Set after the try and catch, so a failed WMI query is cached as well and later
                // calls reuse the result.
                isAdapterMacQueried = true;
            }

            if (cachedAdapterMac == string.Empty)
                cachedAdapterMac = "";
            return cachedAdapterMac;
        }

        /// <summary>
        /// knownMacHashes is filled only inside QueryMacId, so this returns false for every input
        /// until QueryMacId has run. The argument must be built the same way: two formatted hash
        /// bytes concatenated.
        /// </summary>
        internal static bool IsKnownMacHash(string str)
        {
            if (knownMacHashes.Contains(str)) return true;

            return false;
        }

        /// <summary>
        /// Chooses one MAC address and caches it in the separator-joined form. It takes adapter
        /// addresses from a WMI configuration query whose entries pass a text filter. Among
        /// Ethernet-type interfaces that support IPv4, it picks the one whose address is in that
        /// list and that has the lowest IPv4 interface index. As a side effect it records a hash of
        /// every such interface's MAC in knownMacHashes.
        /// </summary>
        static string QueryMacId()
        {
            if (!isMacQueried)
            {
                try
                {
                    var wid = new List<string>();

                    // A null property on any configuration makes ToString throw, which leaves this
                    // whole try and falls back to QueryAdapterMac.
                    var mosNetAdapConfigs = new ManagementObjectSearcher(
                        TextResources.StringTable.GetString(2304));
                    foreach (ManagementObject mo in mosNetAdapConfigs.Get())
                        if (mo[TextResources.StringTable.GetString(2532)]
                            .ToString().Contains(
                                TextResources.StringTable.GetString(2558)))
                        {
                            // The separator is removed so entries match PhysicalAddress.ToString,
                            // which gives bare uppercase hex digits; the wid.Contains check below
                            // depends on that.
                            var servid = mo[TextResources.StringTable.GetString(2570)]
                                .ToString().Replace(
                                    TextResources.StringTable.GetString(1932), "");
                            wid.Add(servid);
                        }

                    {
                        var bestMac = "";
                        {
                            // Starting at int.MaxValue means the first matching interface always
                            // sets act. After that, only a lower index replaces bestMac; with
                            // indexes 12 and then 7, the adapter at 7 is chosen.
                            var act = int.MaxValue;
                            {
                                var formattedMac = "";
                                foreach (var nif in NetworkInterface.GetAllNetworkInterfaces())
                                    if (nif.NetworkInterfaceType ==
                                        NetworkInterfaceType.Ethernet
                                        || nif.NetworkInterfaceType ==
                                        NetworkInterfaceType.FastEthernetFx
                                        || nif.NetworkInterfaceType ==
                                        NetworkInterfaceType.FastEthernetT)
                                        if (nif.Supports(NetworkInterfaceComponent.IPv4))
                                        {
                                            var smac = nif.GetPhysicalAddress().ToString();
                                            try
                                            {
                                                if (smac != null && smac.Length > 0)
                                                {
                                                    formattedMac = "";

                                                    if (smac.Length > 0)
                                                    {
                                                        // Splits the hex digits into pairs joined by the
                                                        // separator: "001122334455" becomes six pairs with
                                                        // five separators. An odd trailing digit is dropped
                                                        // because the loop runs Length / 2 times.
                                                        for (var i = 0; i < smac.Length / 2; i++)
                                                        {
                                                            if (i > 0)
                                                                formattedMac += TextResources.StringTable.GetString(60);
                                                            formattedMac += smac.Substring(i * 2, 2);
                                                        }

                                                        // Every Ethernet adapter with IPv4 gets its
                                                        // separator-joined MAC hashed into knownMacHashes,
                                                        // whether or not it appears in wid. IsKnownMacHash
                                                        // can only match keys built from this same text.
                                                        var macHash =
                                                            TextResources.StringTable.ComputeHash(
                                                                Encoding.Unicode.GetBytes(formattedMac));
                                                        // Bytes 3 and 11 of the hash form the key, so the
                                                        // hash must be at least 12 bytes long; a shorter one
                                                        // throws inside the inner catch, and that MAC is
                                                        // then not recorded.
                                                        var hashKey =
                                                            macHash[3].ToString(TextResources.StringTable.GetString(1714));
                                                        hashKey +=
                                                            macHash[11].ToString(TextResources.StringTable.GetString(1714));
                                                        knownMacHashes.Add(hashKey, hashKey);
                                                    }
                                                }
                                            }
                                            catch
                                            {
                                            }

                                            // This runs outside the inner try, so an exception
                                            // from GetIPProperties ends the whole scan and
                                            // QueryAdapterMac supplies the result.
                                            if (wid.Contains(smac))
                                            {
                                                var properties = nif.GetIPProperties()
                                                    .GetIPv4Properties();
                                                if (properties != null && properties.Index < act)
                                                {
                                                    act = properties.Index;
                                                    bestMac = smac;
                                                }
                                            }
                                        }

                                // bestMac is reformatted with the same pairing as above, so
                                // cachedMacId and the hashed text use one format.
                                formattedMac = "";
                                if (bestMac.Length > 0)
                                {
                                    for (var j = 0; j < bestMac.Length / 2; j++)
                                    {
                                        if (j > 0)
                                            formattedMac += TextResources.StringTable.GetString(60);
                                        formattedMac += bestMac.Substring(j * 2, 2);
                                    }

                                    cachedMacId = formattedMac;
                                }
                                else
                                {
                                    // With no interface matching the WMI list, the address comes
                                    // from QueryAdapterMac, which uses IP Helper first and then
                                    // WMI.
                                    cachedMacId = QueryAdapterMac();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    cachedMacId = QueryAdapterMac();
                }

                // Marked as queried whichever path ran, so even an empty result is reused on later
                // calls.
                isMacQueried = true;
                if (cachedMacId == string.Empty)
                    cachedMacId = "";
            }

            return cachedMacId;
        }

        /// <summary>
        /// Returns the named property of the first instance whose read does not throw, even when
        /// that value is the empty string. Instances with a null value are skipped by the catch,
        /// and any failure to reach the class yields "".
        /// </summary>
        internal static string QueryWmiProperty(string className, string prop)
        {
            var ret = "";
            try
            {
                var mgmtClass = new ManagementClass(className);
                var instances = mgmtClass.GetInstances();
                foreach (ManagementObject item in instances)
                    if (ret == "")
                        try
                        {
                            ret = item[prop].ToString();
                            break;
                        }
                        catch
                        {
                            ret = "";
                        }
            }
            catch
            {
                ret = "";
            }

            return ret;
        }

        /// <summary>
        /// Same first-value rule as QueryWmiProperty, applied to an existing collection. Each call
        /// enumerates moj again from the start, so callers can read several properties from one
        /// collection.
        /// </summary>
        internal static string ReadFirstProperty(ManagementObjectCollection moj, string prop)
        {
            var ret = "";
            try
            {
                foreach (ManagementObject item in moj)
                    if (ret == "")
                        try
                        {
                            ret = item[prop].ToString();
                            break;
                        }
                        catch
                        {
                            ret = "";
                        }
            }
            catch
            {
                ret = "";
            }

            return ret;
        }

        /// <summary>
        /// Nothing here is caught, so a bad class name or a WMI failure reaches the caller;
        /// QuerySystemId and QueryMotherboardId wrap it in their own try.
        /// </summary>
        internal static ManagementObjectCollection GetWmiInstances(string className)
        {
            var mgmtClass = new ManagementClass(className);
            var instances = mgmtClass.GetInstances();
            return instances;
        }

        static string QueryMotherboardId()
        {
            // The flag is set inside the try, so a failure leaves cachedMotherboardId as "" and it
            // is not retried.
            if (!isMotherboardIdQueried)
                try
                {
                    isMotherboardIdQueried = true;
                    var managementObjectCollection1 =
                        GetWmiInstances(TextResources.StringTable.GetString(2594));
                    // Four values from one WMI class are concatenated, each read on a separate
                    // pass, so empty parts simply vanish from the string and do not hold their
                    // place.
                    cachedMotherboardId = ReadFirstProperty(managementObjectCollection1,
                                  TextResources.StringTable.GetString(2132)) +
                              ReadFirstProperty(managementObjectCollection1,
                                  TextResources.StringTable.GetString(2618)) +
                              ReadFirstProperty(managementObjectCollection1,
                                  TextResources.StringTable.GetString(2656)) +
                              ReadFirstProperty(managementObjectCollection1,
                                  TextResources.StringTable.GetString(2682));
                }
                catch
                {
                    cachedMotherboardId = "";
                }

            return cachedMotherboardId;
        }

        /// <summary>
        /// Caches one property through QueryWmiProperty. That call catches its own failures, so
        /// this catch only sees exceptions outside it, such as from the string lookups.
        /// </summary>
        static string QueryProcessorId()
        {
            if (!isProcessorIdQueried)
                try
                {
                    isProcessorIdQueried = true;
                    cachedProcessorId =
                        QueryWmiProperty(TextResources.StringTable.GetString(2700),
                            TextResources.StringTable.GetString(2160));
                }
                catch
                {
                    cachedProcessorId = "";
                }

            return cachedProcessorId;
        }

        /// <summary>
        /// Returns the trimmed serial of the first qualifying disk. It first collects device names
        /// whose type property is set and is not one of two excluded values. It then matches each
        /// name, in that order, against a second WMI query. The cache and flag are set first, so a
        /// failure returns "" now and on every later call.
        /// </summary>
        static string QueryDiskSerial()
        {
            if (isDiskSerialQueried)
                return cachedDiskSerial;
            isDiskSerialQueried = true;
            cachedDiskSerial = "";
            try
            {
                var deviceNames = new ArrayList();
                var searcher =
                    new ManagementObjectSearcher(TextResources.StringTable.GetString(2746));
                foreach (ManagementObject obj in searcher.Get())
                    if (obj[TextResources.StringTable.GetString(2808)] != null &&
                        obj[TextResources.StringTable.GetString(2828)] != null &&
                        obj[TextResources.StringTable.GetString(2828)]
                            .ToString() !=
                        TextResources.StringTable.GetString(2858) &&
                        obj[TextResources.StringTable.GetString(2828)]
                            .ToString() !=
                        TextResources.StringTable.GetString(2868))
                        deviceNames.Add(
                            obj[TextResources.StringTable.GetString(2808)]
                                .ToString());
                searcher = new ManagementObjectSearcher(
                    TextResources.StringTable.GetString(2880));
                var moc = searcher.Get();
                // The outer loop runs over the first query's names, so the match order follows
                // that query; the second collection is walked again for each name.
                foreach (string deviceName in deviceNames)
                foreach (ManagementObject mo2 in moc)
                    if (mo2[TextResources.StringTable.GetString(2950)] != null)
                    {
                        var _deviceName = mo2[TextResources.StringTable.GetString(2950)]
                            .ToString();
                        if (_deviceName == deviceName &&
                            mo2[TextResources.StringTable.GetString(2160)] != null)
                        {
                            var uniqueId = mo2[TextResources.StringTable.GetString(2160)];
                            // An empty serial, or one starting with the control character U+001F,
                            // is rejected. The break leaves only the inner loop, so the next
                            // device name is still tried.
                            if (uniqueId == null ||
                                uniqueId.ToString() ==
                                string.Empty ||
                                uniqueId.ToString()[0] ==
                                Convert.ToChar(31
                                ))
                                break;
                            cachedDiskSerial = uniqueId.ToString().Trim();
                            return cachedDiskSerial;
                        }
                    }
            }
            catch
            {
                cachedDiskSerial = "";
            }

            return "";
        }

        /// <summary>
        /// knownNicHashes is filled only by QueryNicId, so this returns false for every input until
        /// QueryNicId has run.
        /// </summary>
        internal static bool IsKnownNicHash(string str)
        {
            if (knownNicHashes.Contains(str)) return true;

            return false;
        }

        /// <summary>
        /// Returns the trimmed serial of the first qualifying network-related device. It hashes the
        /// serial of every matched device into knownNicHashes, including the ones it will not
        /// return.
        /// </summary>
        static string QueryNicId()
        {
            if (isNicIdQueried)
                return cachedNicId;
            isNicIdQueried = true;
            cachedNicId = "";
            var ret = false;
            try
            {
                // macSer maps device name to trimmed serial; for repeated names the indexer keeps
                // the later value. rows keeps every qualifying name in query order, including
                // names with no serial.
                var macSer = new Dictionary<string, string>();
                var rows = new ArrayList();
                var searcher =
                    new ManagementObjectSearcher(TextResources.StringTable.GetString(2746));
                var excludedDevices = new System.Collections.Hashtable();

                foreach (ManagementObject obj in searcher.Get())
                    if (obj[TextResources.StringTable.GetString(2808)] != null &&
                        obj[TextResources.StringTable.GetString(2828)] != null &&
                        obj[TextResources.StringTable.GetString(2828)]
                            .ToString() !=
                        TextResources.StringTable.GetString(2858) &&
                        obj[TextResources.StringTable.GetString(2828)]
                            .ToString() !=
                        TextResources.StringTable.GetString(2868))
                    {
                        // Devices flagged here go into excludedDevices, so they are never
                        // returned. Their serials are still hashed into knownNicHashes.
                        var vl = true;
                        // A device is flagged when one property equals a fixed value or its
                        // uppercased form contains either of two substrings.
                        if (obj[TextResources.StringTable.GetString(2960)] != null &&
                            obj[TextResources.StringTable.GetString(2960)]
                                .ToString() ==
                            TextResources.StringTable.GetString(2982))
                            vl = false;
                        if (vl && obj[TextResources.StringTable.GetString(2960)] != null)
                        {
                            var netName =
                                obj[TextResources.StringTable.GetString(2960)]
                                    .ToString().ToUpper();
                            if (netName.IndexOf(TextResources.StringTable.GetString(3016)) >= 0 ||
                                netName.IndexOf(TextResources.StringTable.GetString(3040)) >= 0) vl = false;
                        }

                        rows.Add(obj[TextResources.StringTable.GetString(2808)]
                            .ToString());
                        if (obj[TextResources.StringTable.GetString(2160)] != null &&
                            obj[TextResources.StringTable.GetString(2160)]
                                .ToString().Trim().Length > 0)
                        {
                            macSer[
                                    obj[TextResources.StringTable.GetString(2808)]
                                        .ToString()
                                ] =
                                obj[TextResources.StringTable.GetString(2160)]
                                    .ToString().Trim();
                            // Only devices with a serial can be excluded. excludedDevices is a
                            // Hashtable, so a second excluded device with the same name makes Add
                            // throw, which ends the scan through the outer catch.
                            if (!vl)
                                excludedDevices.Add(
                                    obj[TextResources.StringTable.GetString(2808)]
                                        .ToString(), obj[
                                        TextResources.StringTable.GetString(2808)]
                                        .ToString());
                        }
                    }

                searcher = new ManagementObjectSearcher(
                    TextResources.StringTable.GetString(2880));
                var searcherResults = searcher.Get();

                // The outer loop runs over rows, so the first qualifying device in the first
                // query's order wins, not in the second query's order. An exception stops the
                // loop, keeping whatever hashes and cachedNicId are already set.
                foreach (string deviceName in rows)
                foreach (ManagementObject mo in searcherResults)
                    if (mo[TextResources.StringTable.GetString(2950)] != null)
                    {
                        var _deviceName = mo[TextResources.StringTable.GetString(2950)]
                            .ToString();
                        if (_deviceName == deviceName &&
                            macSer.ContainsKey(_deviceName))
                        {
                            var mC =
                                TextResources.StringTable.ComputeHash(
                                    Encoding.Unicode.GetBytes(macSer[_deviceName]));
                            var hashKey =
                                mC[3].ToString(TextResources.StringTable.GetString(1714));
                            hashKey +=
                                mC[11].ToString(TextResources.StringTable.GetString(1714));
                            knownNicHashes.Add(hashKey, hashKey);
                            // ret ensures only the first non-excluded match sets cachedNicId,
                            // while later matches still add their hashes.
                            if (!ret && !excludedDevices.ContainsKey(_deviceName))
                            {
                                ret = true;
                                cachedNicId = macSer[_deviceName];
                            }
                        }
                    }
            }
            catch
            {
            }

            // A failed or empty first call caches "" in cachedNicId, and later calls return that.
            if (ret)
                return cachedNicId;
            return "";
        }

        /// <summary>
        /// Returns a cached identifier taken from the first WMI instance whose property is
        /// non-empty after filtering. A value is cleared, and the next instance tried, when it
        /// contains a given substring or when the instance's type property equals either of two
        /// excluded values.
        /// </summary>
        static string QueryVolumeId()
        {
            if (!isVolumeIdQueried)
            {
                isVolumeIdQueried = true;
                try
                {
                    string u1;
                    u1 = string.Empty;

                    var mgmtClass =
                        new ManagementClass(TextResources.StringTable.GetString(3062));
                    var adapters = mgmtClass.GetInstances();
                    foreach (ManagementObject moAdap in adapters)
                    {
                        try
                        {
                            // The u1 == string.Empty test lets a value cleared by the filters
                            // below be replaced by a later instance.
                            if (u1 == string.Empty &&
                                moAdap.Properties[TextResources.StringTable.GetString(3096)] != null &&
                                moAdap.Properties[TextResources.StringTable.GetString(3096)]
                                    .Value != null)
                            {
                                u1 = moAdap.Properties[TextResources.StringTable.GetString(3096)]
                                    .Value.ToString();
                                if (u1.Length > 0 &&
                                    u1.IndexOf(TextResources.StringTable.GetString(3122)) >= 0)
                                    u1 = "";
                                if (moAdap.Properties[TextResources.StringTable.GetString(2828)] != null &&
                                    moAdap.Properties[TextResources.StringTable.GetString(2828)]
                                        .Value != null)
                                {
                                    if (moAdap.Properties[TextResources.StringTable.GetString(2828)]
                                        .Value.ToString() ==
                                        TextResources.StringTable.GetString(2858)
                                    )
                                        u1 = "";
                                    if (moAdap.Properties[TextResources.StringTable.GetString(2828)]
                                        .Value.ToString() ==
                                        TextResources.StringTable.GetString(2868))
                                        u1 = "";
                                }

                                if (u1.Length == 0)
                                    u1 = string.Empty;
                                else
                                    break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (u1 == string.Empty) u1 = "";
                    cachedVolumeId = u1;
                    if (cachedVolumeId.Length >
                        0)
                    {
                        // Keeps only the text after the last backslash: "a\b\c" becomes "c", and a
                        // value without a backslash is kept whole.
                        var parts = cachedVolumeId.Split(new[] { '\\' });
                        cachedVolumeId = parts[parts.Length - 1];
                    }
                }
                catch
                {
                    cachedVolumeId = "";
                }
            }

            return cachedVolumeId;
        }

        /// <summary>
        /// Returns the hardware address of the first adapter IP Helper reports, as concatenated
        /// formatted bytes, or "" on any failure. The buffer starts at one AdapterInfo in size;
        /// GetAdaptersInfo updates struct_size when that is too small.
        /// </summary>
        internal static string QueryAdapterAddress()
        {
            var uuid = string.Empty;
            try
            {
                long struct_size = Marshal.SizeOf(typeof(AdapterInfo));
                var pArray = Marshal.AllocHGlobal(new IntPtr(struct_size));

                var ret = GetAdaptersInfo(pArray, ref struct_size);

                if (ret == 111)
                {
                    // Buffer overflow, resize the buffer
                    pArray = Marshal.ReAllocHGlobal(pArray, new IntPtr(struct_size));
                    // Only one retry is made; if the adapter list grows between the two calls, ret
                    // is not 0 and the result stays empty.
                    ret = GetAdaptersInfo(pArray, ref struct_size);
                }

                if (ret == 0)
                {
                    // Call Succeeded
                    var pEntry = pArray;
                    // Only the first adapter entry is marshalled; with an AddressLength of 6, six
                    // formatted bytes are joined with no separator between them.
                    var ai =
                        (AdapterInfo)Marshal.PtrToStructure(
                            pEntry, typeof(AdapterInfo));
                    // Only the first adapter entry in the buffer is read. ai.AddressLength sets how
                    // many bytes of ai.Address are formatted.
                    for (var i = 0; i < (long)ai.AddressLength; i++)
                        uuid += ai.Address[i].ToString(
                            TextResources.StringTable.GetString(1714));

                    Marshal.FreeHGlobal(pArray);
                }
                else
                {
                    Marshal.FreeHGlobal(pArray);
                }
            }
            catch
            {
            }

            if (uuid == string.Empty) uuid = "";
            return uuid;
        }

        uint bitMask = 1u;

        /// <summary>
        /// A public parameterless constructor lets the provider be created from its type alone; all
        /// state used in this code is static.
        /// </summary>
        public MachineKeyLicenseProvider()
        {
        }

        /// <summary>
        /// Returns a constant true, with no state read and no side effects.
        /// </summary>
        internal static bool ReturnTrue()
        {
            return true;
        }

        /// <summary>
        /// Returns a constant false, with no state read and no side effects.
        /// </summary>
        internal static bool ReturnFalse()
        {
            return false;
        }

        /// <summary>
        /// Returns true like ReturnTrue, also without touching any state.
        /// </summary>
        internal static bool ReturnTrueAlt()
        {
            return true;
        }

        /// <summary>
        /// Returns false like ReturnFalse, also without touching any state.
        /// </summary>
        internal static bool ReturnFalseAlt()
        {
            return false;
        }

        /// <summary>
        /// Returns a constant true; it has no inputs and reads no fields.
        /// </summary>
        internal static bool AlwaysTrue()
        {
            return true;
        }

        /// <summary>
        /// Returns a constant false; it has no inputs and reads no fields.
        /// </summary>
        internal static bool AlwaysFalse()
        {
            return false;
        }
    }
}
