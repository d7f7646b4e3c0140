/*
 * Finds, checks and stores encrypted license records for the machine-key license provider.
 * ValidateMachineKey compares a stored 29-character key label group by group against fingerprints
 * of the current environment, falling back through host, user and hardware fingerprints when too
 * many groups differ. The loaders search registry hives, the assembly folder, lettered folders
 * under the Personal folder and removable drives, and a CommonApplicationData file. Each found
 * record is decrypted with KeyMaterial and IvMaterial, and the one with the highest MachineId
 * replaces the ref argument. SaveAllLocations writes the same encrypted record back to those
 * places, using the folder-letter rule the loaders search by.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Licensing {
    internal partial class MachineKeyLicenseProvider : LicenseProvider {

       /// <summary>
       /// Returns true when the number of mismatched fingerprint groups does not exceed
       /// maxMismatches; the six ref flags report per-group matches from the first fingerprint
       /// only. SignatureKeyLabel must be at least 29 characters, or Substring throws here, and
       /// nothing in this method catches it.
       /// </summary>
       internal static bool ValidateMachineKey(int maxMismatches,LicenseDataLoader loader,ref bool internetPartMatches,ref bool machinePartMatches,ref bool startPartMatches,ref bool trialPartMatches,ref bool transferPartMatches,ref bool emailPartMatches){
            // Every flag is cleared first, so a caller never sees a value left from an earlier
            // call, even when the method returns false early.
            internetPartMatches=false;
            machinePartMatches=false;
            startPartMatches=false;
            trialPartMatches=false;
            transferPartMatches=false;
            emailPartMatches=false;
            // A fingerprint is read as six 4-character groups at offsets 0, 5, 10, 15, 20 and 25,
            // so only a 29-character string can be compared; any other length returns false.
            string fingerprint=BuildMachineFingerprint(loader.RequireInternet,loader.LockToMachine,loader.ValidateOnStart,loader.AllowTrial,loader.AllowTransfer,loader.NotifyByEmail,true);
            if(fingerprint.Length==29){
                int mismatches=0;
                // A mismatch counts only when the loader enables that group, but the matching flag
                // below is set whether the group is enabled or not.
                if(loader.AllowTransfer&&loader.SignatureKeyLabel.Substring(0,4)!=fingerprint.Substring(0,4)){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(0,4)==fingerprint.Substring(0,4)){
                    transferPartMatches=true;
                }
                if(loader.RequireInternet&&loader.SignatureKeyLabel.Substring(5,4)!=fingerprint.Substring(5,4)){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(5,4)==fingerprint.Substring(5,4)){
                    internetPartMatches=true;
                }
                // The machine group also passes when the stored group is one IsKnownMacHash
                // accepts, so the same label can still match after that part of the fingerprint
                // changes.
                if(loader.LockToMachine&&loader.SignatureKeyLabel.Substring(10,4)!=fingerprint.Substring(10,4)&&IsKnownMacHash(loader.SignatureKeyLabel.Substring(10,4))==false){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(10,4)==fingerprint.Substring(10,4)){
                    machinePartMatches=true;
                }else if(IsKnownMacHash(loader.SignatureKeyLabel.Substring(10,4))==true){
                    machinePartMatches=true;
                }
                if(loader.ValidateOnStart&&loader.SignatureKeyLabel.Substring(15,4)!=fingerprint.Substring(15,4)){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(15,4)==fingerprint.Substring(15,4)){
                    startPartMatches=true;
                }
                // The trial group has the same exception, but it is tested with IsKnownNicHash.
                if(loader.AllowTrial&&loader.SignatureKeyLabel.Substring(20,4)!=fingerprint.Substring(20,4)&&IsKnownNicHash(loader.SignatureKeyLabel.Substring(20,4))==false){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(20,4)==fingerprint.Substring(20,4)){
                    trialPartMatches=true;
                }else if(IsKnownNicHash(loader.SignatureKeyLabel.Substring(20,4))==true){
                    trialPartMatches=true;
                }
                if(loader.NotifyByEmail&&loader.SignatureKeyLabel.Substring(25,4)!=fingerprint.Substring(25,4)){
                    mismatches++;
                }
                if(loader.SignatureKeyLabel.Substring(25,4)==fingerprint.Substring(25,4)){
                    emailPartMatches=true;
                }
                // The fallback runs when mismatches exceeds RetryDelaySeconds. For example,
                // RetryDelaySeconds 1 with 2 mismatches gives 1-2=-1, so the host fingerprint is
                // tried next.
                if(loader.RetryDelaySeconds-mismatches<0){
                    // The fallback passes count mismatches again without the known-hash exceptions
                    // and leave the ref flags as the first pass set them. If a fallback
                    // fingerprint is not 29 characters, the earlier count stands.
                    fingerprint=BuildHostFingerprint(loader.RequireInternet,loader.LockToMachine,loader.ValidateOnStart,loader.AllowTrial,loader.AllowTransfer,loader.NotifyByEmail,true);
                    if(fingerprint.Length==29){
                        mismatches=0;
                        if(loader.AllowTransfer&&loader.SignatureKeyLabel.Substring(0,4)!=fingerprint.Substring(0,4)){
                            mismatches++;
                        }
                        if(loader.RequireInternet&&loader.SignatureKeyLabel.Substring(5,4)!=fingerprint.Substring(5,4)){
                            mismatches++;
                        }
                        if(loader.LockToMachine&&loader.SignatureKeyLabel.Substring(10,4)!=fingerprint.Substring(10,4)){
                            mismatches++;
                        }
                        if(loader.ValidateOnStart&&loader.SignatureKeyLabel.Substring(15,4)!=fingerprint.Substring(15,4)){
                            mismatches++;
                        }
                        if(loader.AllowTrial&&loader.SignatureKeyLabel.Substring(20,4)!=fingerprint.Substring(20,4)){
                            mismatches++;
                        }
                        if(loader.NotifyByEmail&&loader.SignatureKeyLabel.Substring(25,4)!=fingerprint.Substring(25,4)){
                            mismatches++;
                        }
                    }
                    // If the host fingerprint still exceeds the threshold, the user fingerprint is
                    // tried under the same rule.
                    if(loader.RetryDelaySeconds-mismatches<0){
                        fingerprint=BuildUserFingerprint(loader.RequireInternet,loader.LockToMachine,loader.ValidateOnStart,loader.AllowTrial,loader.AllowTransfer,loader.NotifyByEmail,true);
                        if(fingerprint.Length==29){
                            mismatches=0;
                            if(loader.AllowTransfer&&loader.SignatureKeyLabel.Substring(0,4)!=fingerprint.Substring(0,4)){
                                mismatches++;
                            }
                            if(loader.RequireInternet&&loader.SignatureKeyLabel.Substring(5,4)!=fingerprint.Substring(5,4)){
                                mismatches++;
                            }
                            if(loader.LockToMachine&&loader.SignatureKeyLabel.Substring(10,4)!=fingerprint.Substring(10,4)){
                                mismatches++;
                            }
                            if(loader.ValidateOnStart&&loader.SignatureKeyLabel.Substring(15,4)!=fingerprint.Substring(15,4)){
                                mismatches++;
                            }
                            if(loader.AllowTrial&&loader.SignatureKeyLabel.Substring(20,4)!=fingerprint.Substring(20,4)){
                                mismatches++;
                            }
                            if(loader.NotifyByEmail&&loader.SignatureKeyLabel.Substring(25,4)!=fingerprint.Substring(25,4)){
                                mismatches++;
                            }
                        }
                        if(loader.RetryDelaySeconds-mismatches<0){
                            // The last resort compares the whole label with ComputeHardwareKey.
                            // Only an exact match that also differs from one string-table value
                            // resets the count to zero; otherwise the user-fingerprint count is
                            // kept.
                            fingerprint=ComputeHardwareKey();
                            if(loader.SignatureKeyLabel==fingerprint&&fingerprint!=TextResources.StringTable.GetString(230)){
                                mismatches=0;
                            }
                        }
                    }
                }
                // The final test uses maxMismatches, not RetryDelaySeconds. With maxMismatches 1,
                // one mismatch gives 0 and passes, while two give -1 and fail.
                if(maxMismatches-mismatches<0){
                    return(false);
                }
            }else{
                return(false);
            }
            return(true);
        }
        /// <summary>
        /// The serial entry is read before the activation entry. Because a candidate replaces the
        /// current record only with a strictly greater MachineId, the serial record wins ties.
        /// </summary>
        internal static void LoadFromRegistry(ref LicenseData license, string rootPath,bool includeSerial){
            if(includeSerial){
                ReadRegistryEntries(ref license,rootPath,SerialNumber);
            }
            ReadRegistryEntries(ref license,rootPath,ActivationCode);
        }
        /// <summary>
        /// Tries CurrentUser, ClassesRoot, Users and LocalMachine in that order; the default branch
        /// is never reached for indexes 0 to 3. Each hive is wrapped in its own try, so a missing
        /// or denied key skips only that hive.
        /// </summary>
        internal static void ReadRegistryEntries(ref LicenseData license, string rootPath,string entryName) {
            for(int hiveIndex=0;hiveIndex<4;hiveIndex++){
                try{
                    string primaryPath=ConfigKeys.RegistryPath;
                    string alternatePath=ConfigKeys.AlternateRegistryPath;
                    string subPath=entryName+TextResources.StringTable.GetString(290);
                    RegistryKey hive=null;
                    switch(hiveIndex){
                        case 0:hive=Registry.CurrentUser;break;
                        case 1:hive=Registry.ClassesRoot;break;
                        case 2:hive=Registry.Users;break;
                        case 3:hive=Registry.LocalMachine;break;
                        default:hive=Registry.CurrentUser;break;
                    }
                    RegistryKey key=null;
                    // A null rootPath uses the primary path, and the alternate path only when the
                    // primary key is absent. A given rootPath is the only place looked.
                    if(rootPath==null){
                        key=hive.OpenSubKey(primaryPath+subPath,false);
                        if(key==null){
                            key=hive.OpenSubKey(alternatePath+subPath,false);
                        }
                    }else{
                        key=hive.OpenSubKey(rootPath+subPath,false);
                    }
                    if(key!=null){
                        LicenseData candidate=new LicenseData();
                        candidate.TryLoadEncrypted((string)key.GetValue(TextResources.StringTable.GetString(296)),KeyMaterial,IvMaterial);
                        // The first candidate found is taken even when license is null. After
                        // that, a later candidate replaces it only with a strictly higher
                        // MachineId, so on equal ids the earliest hive wins.
                        if(license==null){
                            license=candidate;
                        }
                        if(candidate.MachineId>license.MachineId){
                            license=candidate;
                        }
                    }
                }catch{
                }
            }
        }
        /// <summary>
        /// Searches the assembly folder first, then lettered folders under Personal and on ready
        /// removable drives. Each source feeds the same keep-the-highest-MachineId rule, and a
        /// failure in one source does not stop the others.
        /// </summary>
        internal static void LoadFromAssemblyAndDrives(ref LicenseData license, Type ownerType, string fileName) {
            string name=ActivationCode;
            if(fileName!=null&&fileName.Length>0){
                name=fileName;
            }
            try{
                // The location is used only when it is non-empty and names an existing file; its
                // directory is where the license file is read from.
                if(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString().Length>0&&File.Exists(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString())){
                    LicenseData candidate=new LicenseData();
                    string folder=Path.GetDirectoryName(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString());
                    string content=ReadLicenseFile(folder,name);
                    if(content!=null&&content.Length>0){
                        candidate.TryLoadEncrypted(content,KeyMaterial,IvMaterial);
                        if(license==null){
                            license=candidate;
                        }
                        if(candidate.MachineId>license.MachineId){
                            license=candidate;
                        }
                    }
                }
            }catch{
            }
            try{
                // Derives the starting folder letter from the first byte of the name. The mask
                // with 255 leaves a byte unchanged. Bytes above 26 keep only their low four bits,
                // and 64 is added. For example, 'A' (65) becomes 65&15=1, then 65; the search then
                // begins at 'B', because LoadFromDriveFolder increments before it searches. An
                // empty name throws at index 0, and the outer catch skips the whole folder search.
                byte folderLetter=Encoding.UTF8.GetBytes(name)[0];
                folderLetter=(byte)(folderLetter&255);
                if(folderLetter>26){
                    folderLetter=(byte)(folderLetter&15);
                }
                folderLetter=(byte)(folderLetter+64);
                LoadFromDriveFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal),name,(int)folderLetter,ref license);
                List<DriveInfo> drives=GetRemovableDrives();
                foreach(DriveInfo drive in drives){
                    try{
                        LoadFromDriveFolder(drive.Name,name,(int)folderLetter,ref license);
                    }catch{
                    }
                }
            }catch{
            }
        }
        /// <summary>
        /// Builds the drive list once and then returns the cached Drives list. hasDrives is set
        /// before enumeration, so if GetDrives throws, later calls return the empty list and do not
        /// retry.
        /// </summary>
        internal static List<DriveInfo> GetRemovableDrives(){
            if(hasDrives){
                return Drives;
            }
            hasDrives=true;
            DriveInfo[] allDrives=DriveInfo.GetDrives();
            foreach(DriveInfo drive in allDrives){
                try{
                    // Each drive is probed with a time limit, so a slow or unresponsive drive is
                    // left out instead of stalling the scan.
                    if(IsDriveReadyWithTimeout(drive)){
                        Drives.Add(drive);
                    }
                }catch{
                }
            }
            return(Drives);
        }
        /// <summary>
        /// Takes an object so it can be passed as task state. A drive qualifies only when it is
        /// ready and both its file system name and upper-cased drive type equal fixed string-table
        /// values.
        /// </summary>
        internal static bool IsRemovableDriveReady(object state){
            DriveInfo drive=(DriveInfo)state;
            if(drive.IsReady){
                if(drive.DriveFormat==TextResources.StringTable.GetString(302)){
                    if(drive.DriveType.ToString().ToUpper()==TextResources.StringTable.GetString(314)){
                        return(true);
                    }
                }
            }
            return(false);
        }
        internal static bool IsDriveReadyWithTimeout(DriveInfo drive) {
            // Runs the check on a task and waits at most 100 ms. A check still running after that
            // counts as false and keeps running in the background. A faulted task throws from Wait
            // or Result, and GetRemovableDrives catches that.
            Task<bool> check=Task<bool>.Factory.StartNew(IsRemovableDriveReady,drive);
            check.Wait(100);
            if(check.IsCompleted==true){
                return(check.Result);
            }
            return(false);
        }
        /// <summary>
        /// Visits up to 26 letters, starting one past startLetter and wrapping from 'Z' (90) to 'A'
        /// (65), so a startLetter of 90 begins at 'A'. Each letter plus a fixed string-table suffix
        /// forms a directory search pattern under rootPath.
        /// </summary>
        private static void LoadFromDriveFolder(string rootPath,string fileName,int startLetter, ref LicenseData license) {
            try{
                byte letter=(byte)startLetter;
                for(int attempt=0;attempt<26;attempt++){
                    letter=(byte)(letter+1);
                    if(letter>90){
                        letter=65;
                    }
                    string[] folders=Directory.GetDirectories(rootPath,Encoding.ASCII.GetString(new byte[]{letter})+TextResources.StringTable.GetString(328));
                    if(folders!=null&&folders.Length>0){
                        try{
                            {
                                LicenseData candidate=new LicenseData();
                                // Only the first directory matching a letter is read. The loop
                                // then stops whether the read succeeds, yields nothing or throws,
                                // so later letters are never tried after the first match.
                                string content=ReadLicenseFile(folders[0],fileName);
                                if(content!=null&&content.Length>0){
                                    candidate.TryLoadEncrypted(content,KeyMaterial,IvMaterial);
                                    if(license==null){
                                        license=candidate;
                                    }
                                    if(candidate.MachineId>license.MachineId){
                                        license=candidate;
                                    }
                                }
                            }
                            break;
                        }catch{
                            break;
                        }
                    }
                }
            }catch{
            }
        }

        /// <summary>
        /// Reads the activation file before the serial file, the opposite order from
        /// LoadFromRegistry, so on equal MachineId the activation record is the one kept here.
        /// </summary>
        internal static void LoadFromCommonAppData(ref LicenseData license,string folder,bool includeSerial){
            ReadCommonDataFile(ref license,folder,ActivationCode);
            if(includeSerial){
                ReadCommonDataFile(ref license,folder,SerialNumber);
            }
        }
        /// <summary>
        /// The path is built by plain concatenation with no separator, so the folder value
        /// (ConfigKeys.CommonDataFolder or the argument) must carry its own separators. The bytes
        /// are decoded as UTF-16, the same encoding SaveAllLocations writes.
        /// </summary>
        internal static void ReadCommonDataFile(ref LicenseData license,string folder,string fileName){
            try{
                {
                    string subFolder=ConfigKeys.CommonDataFolder;
                    if(folder!=null){
                        subFolder=folder;
                    }
                    if(File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+subFolder+fileName)){
                        LicenseData candidate=new LicenseData();
                        candidate.TryLoadEncrypted(Encoding.Unicode.GetString(ReadAllFileBytes(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+subFolder+fileName)),KeyMaterial,IvMaterial);
                        if(license==null){
                            license=candidate;
                        }
                        if(candidate.MachineId>license.MachineId){
                            license=candidate;
                        }
                    }
                }
            }catch{
            }
        }
        /// <summary>
        /// Writes the same encrypted record to every place the loaders search. Each target has its
        /// own try, so a write refused in one place, such as a machine-wide hive without rights,
        /// does not stop the rest. Registry writes go only to ConfigKeys.RegistryPath, never to the
        /// alternate path.
        /// </summary>
        internal static void SaveAllLocations(ref LicenseData license,Type ownerType,bool saveSerial,string fileName) {
            string name=ActivationCode;
            if(fileName!=null&&fileName.Length>0){
                name=fileName;
            }
            if(saveSerial){
                for (int hiveIndex=0;hiveIndex<4;hiveIndex++){
                    try{
                        string basePath=ConfigKeys.RegistryPath;
                        string subPath=SerialNumber+TextResources.StringTable.GetString(290);
                        RegistryKey hive=null;
                        switch(hiveIndex){
                            case 0:hive=Registry.CurrentUser;break;
                            case 1:hive=Registry.ClassesRoot;break;
                            case 2:hive=Registry.Users;break;
                            case 3:hive=Registry.LocalMachine;break;
                            default:hive=Registry.CurrentUser;break;
                        }
                        // The key is opened read-only, created only if it is missing, then opened
                        // again writable; only that last handle is used to set the value.
                        RegistryKey key=hive.OpenSubKey(basePath+subPath,false);
                        if(key==null){
                            switch(hiveIndex){
                                case 0:hive=Registry.CurrentUser;break;
                                case 1:hive=Registry.ClassesRoot;break;
                                case 2:hive=Registry.Users;break;
                                case 3:hive=Registry.LocalMachine;break;
                                default:hive=Registry.CurrentUser;break;
                            }
                            key=hive.CreateSubKey(basePath+subPath);
                        }
                        switch(hiveIndex){
                            case 0:hive=Registry.CurrentUser;break;
                            case 1:hive=Registry.ClassesRoot;break;
                            case 2:hive=Registry.Users;break;
                            case 3:hive=Registry.LocalMachine;break;
                            default:hive=Registry.CurrentUser;break;
                        }
                        key=hive.OpenSubKey(basePath+subPath,true);
                        if(key!=null){
                            // The serial entry stores the same serialized record as the activation
                            // entry; only the subkey name differs.
                            string data=license.SerializeEncrypted(KeyMaterial,IvMaterial);
                            key.SetValue(TextResources.StringTable.GetString(296),data);
                            key.Close();
                        }
                    }catch{
                    }
                }
            }
            // The activation entry, or the fileName override, is always written to all four hives,
            // whatever saveSerial is.
            for (int hiveIndex=0;hiveIndex<4;hiveIndex++){
                try{
                    string basePath=ConfigKeys.RegistryPath;
                    string subPath=name+TextResources.StringTable.GetString(290);
                    RegistryKey hive=null;
                    switch(hiveIndex){
                        case 0:hive=Registry.CurrentUser;break;
                        case 1:hive=Registry.ClassesRoot;break;
                        case 2:hive=Registry.Users;break;
                        case 3:hive=Registry.LocalMachine;break;
                        default:hive=Registry.CurrentUser;break;
                    }
                    RegistryKey key=hive.OpenSubKey(basePath+subPath,false);
                    if(key==null){
                        switch(hiveIndex){
                            case 0:hive=Registry.CurrentUser;break;
                            case 1:hive=Registry.ClassesRoot;break;
                            case 2:hive=Registry.Users;break;
                            case 3:hive=Registry.LocalMachine;break;
                            default:hive=Registry.CurrentUser;break;
                        }
                        key=hive.CreateSubKey(basePath+subPath);
                    }
                    switch(hiveIndex){
                        case 0:hive=Registry.CurrentUser;break;
                        case 1:hive=Registry.ClassesRoot;break;
                        case 2:hive=Registry.Users;break;
                        case 3:hive=Registry.LocalMachine;break;
                        default:hive=Registry.CurrentUser;break;
                    }
                    key=hive.OpenSubKey(basePath+subPath,true);
                    if(key!=null){
                        string data=license.SerializeEncrypted(KeyMaterial,IvMaterial);
                        key.SetValue(TextResources.StringTable.GetString(296),data);
                        key.Close();
                    }
                }catch{
                }
            }
            try{
                // Follows the same existence check as the loader, so the file lands in the folder
                // LoadFromAssemblyAndDrives reads.
                if(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString().Length>0&&File.Exists(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString())){
                    string folder=Path.GetDirectoryName(TextResources.StringTable.GetAssemblyLocation(ownerType.Assembly).ToString());
                    WriteLicenseFile(folder,name,license.SerializeEncrypted(KeyMaterial,IvMaterial));
                }
            }catch{
            }
            try{
                // Uses the same letter derivation as LoadFromAssemblyAndDrives. Changing one
                // without the other would write into folders the loader never searches.
                byte folderLetter=Encoding.UTF8.GetBytes(name)[0];
                folderLetter=(byte)(folderLetter&255);
                if(folderLetter>26){
                    folderLetter=(byte)(folderLetter&15);
                }
                folderLetter=(byte)(folderLetter+64);
                // Serialized once here and reused for the Personal folder and every drive.
                string data=license.SerializeEncrypted(KeyMaterial,IvMaterial);
                SaveToDriveFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal),name,data,(int)folderLetter);
                List<DriveInfo> drives=GetRemovableDrives();
                foreach(DriveInfo drive in drives){
                    try{
                        SaveToDriveFolder(drive.Name,name,data,(int)folderLetter);
                    }catch{
                    }
                }
            }catch{
            }
            {
                try{
                    // FileMode.Create overwrites any existing file. The path always uses
                    // ConfigKeys.CommonDataFolder, even though ReadCommonDataFile can be given
                    // another folder. The text is written as UTF-16 to match the reader.
                    FileStream fs=new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ConfigKeys.CommonDataFolder+name,FileMode.Create,FileAccess.ReadWrite);
                    byte[] bytes=Encoding.Unicode.GetBytes(license.SerializeEncrypted(KeyMaterial,IvMaterial));
                    fs.Write(bytes,0,bytes.Length);
                    fs.Close();
                }catch{
                }
            }
        }
        /// <summary>
        /// Walks letters the same way as LoadFromDriveFolder but writes only into folders that
        /// already exist, since it creates none. If no letter matches, nothing is written under
        /// rootPath.
        /// </summary>
        private static void SaveToDriveFolder(string rootPath,string fileName,string content, int startLetter) {
            try{
                byte letter=(byte)startLetter;
                for(int attempt=0;attempt<26;attempt++){
                    letter=(byte)(letter+1);
                    if(letter>90){
                        letter=65;
                    }
                    string[] folders=Directory.GetDirectories(rootPath,Encoding.ASCII.GetString(new byte[]{letter})+TextResources.StringTable.GetString(328));
                    if(folders!=null&&folders.Length>0){
                        try{
                            // Stops after the first successful write. A failed write moves on to
                            // the next letter, while the loader stops at its first matching folder
                            // either way.
                            WriteLicenseFile(folders[0],fileName,content);
                            break;
                        }catch{
                        }
                    }
                }
            }catch{
            }
        }
    }
}
