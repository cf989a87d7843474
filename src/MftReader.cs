/*
 * Reads a file's NTFS record straight from its raw volume. Read calls Open, which parses the boot
 * sector for cluster and record sizes and decodes the run list of record 0. ReadRecord then maps a
 * record number through those runs with ReadStream, which reads aligned sectors through
 * ReadVolume, and ApplyFixups repairs the record before FindAttribute walks it. All this state is
 * static and shared by every Read, so Open must run before any volume read, and a Read on another
 * drive discards it. Access failures throw MftAccessException, while format problems come back as
 * the record's Error text.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DalleTro;

/// <summary>
/// Reads a file's own record from the NTFS Master File Table of its drive. The volume stays open,
/// with its geometry, the $MFT run list and $Secure:$SDS once read, until Close.
/// </summary>
internal static class MftReader
{
    private const uint GenericRead = 0x80000000;
    /// <summary>
    /// Both read and write sharing are needed to open a mounted volume that others are writing to.
    /// </summary>
    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;
    // Volume reads start and end on this boundary, a whole sector on 512-byte and 4K-sector disks.
    private const int Alignment = 4096;
    /// <summary>
    /// Each 512-byte stride of a record ends in two bytes replaced by the update sequence number;
    /// ApplyFixups puts the real bytes back.
    /// </summary>
    private const int FixupStride = 512;

    /// <summary>
    /// CreateFile returns this value on failure, and it also marks that no volume is open.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    private static IntPtr _volume = InvalidHandle;
    private static string _volumeName = "";
    /// <summary>
    /// Set when the volume opened but its boot sector or record 0 is unusable; Read then copies it
    /// onto every record of that volume without reading further.
    /// </summary>
    private static string _volumeError = "";
    private static int _bytesPerCluster;
    private static int _recordSize;
    /// <summary>
    /// Runs of the $MFT data stream by virtual cluster; a sparse run has Lcn -1.
    /// </summary>
    private static List<(long Vcn, long Lcn, long Count)> _mftRuns = new();
    private static byte[] _sds;

    /// <summary>
    /// Matches BY_HANDLE_FILE_INFORMATION, whose FILETIMEs are pairs of DWORDs: Pack 4 keeps
    /// CreationTime at offset 4, where the default 8-byte alignment of long would push it to 8 and
    /// shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFile(string fileName, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFilePointerEx(IntPtr file, long distance, out long newPosition, uint moveMethod);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(IntPtr file, byte[] buffer, uint count, out uint read, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Format problems are returned in Error with RecordNumber already set; failing to open or read
    /// the volume, or the file itself, throws instead.
    /// </summary>
    public static MftRecord Read(string path)
    {
        string full = Path.GetFullPath(path);
        // For C:\dir\a.txt the root C:\ becomes C:, giving the device path \\.\C:.
        Open(@"\\.\" + Path.GetPathRoot(full).TrimEnd('\\'));
        var record = new MftRecord { RecordNumber = GetRecordNumber(full) };
        if (_volumeError.Length > 0)
        {
            record.Error = _volumeError;
            return record;
        }

        byte[] data = ReadRecord(record.RecordNumber, out string error);
        if (error.Length > 0)
        {
            record.Error = error;
            return record;
        }

        int info = FindAttribute(data, 0x10);
        if (info < 0)
        {
            record.Error = $"запись {record.RecordNumber}: нет $STANDARD_INFORMATION";
            return record;
        }
        // The resident value offset sits at 0x14 of the attribute header. The value starts with
        // the creation FILETIME and has the modification FILETIME at +8, and FromFileTime turns
        // both into local time.
        int value = info + BitConverter.ToUInt16(data, info + 0x14);
        record.Created = DateTime.FromFileTime(BitConverter.ToInt64(data, value));
        record.Modified = DateTime.FromFileTime(BitConverter.ToInt64(data, value + 8));

        int descriptor = FindAttribute(data, 0x50);
        // A resident $SECURITY_DESCRIPTOR (non-resident flag at +8 is 0) holds the owner in the
        // record itself. Otherwise a $STANDARD_INFORMATION value of at least 0x38 bytes carries a
        // 4-byte security id at +0x34, looked up in $SDS. A shorter value leaves OwnerSid empty.
        if (descriptor >= 0 && data[descriptor + 8] == 0)
            record.OwnerSid = GetOwnerSid(data, descriptor + BitConverter.ToUInt16(data, descriptor + 0x14));
        else if (BitConverter.ToUInt32(data, info + 0x10) >= 0x38)
            record.OwnerSid = FindSecureOwner(BitConverter.ToUInt32(data, value + 0x34));
        return record;
    }

    /// <summary>
    /// Forgets all volume state, so the next Read opens and parses the volume again.
    /// </summary>
    public static void Close()
    {
        if (_volume != InvalidHandle)
            CloseHandle(_volume);
        _volume = InvalidHandle;
        _volumeName = "";
        _volumeError = "";
        _mftRuns = new List<(long Vcn, long Lcn, long Count)>();
        _sds = null;
    }

    private static void Open(string volumeName)
    {
        // When the same volume is already open, everything is reused, including a _volumeError
        // from the first attempt, which is then not retried.
        if (_volume != InvalidHandle && volumeName == _volumeName)
            return;
        // Drops the previous volume's handle, runs and $SDS so that none of them is applied to the
        // new volume.
        Close();
        _volume = CreateFile(volumeName, GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (_volume == InvalidHandle)
            throw new MftAccessException($"не удалось открыть том {volumeName} (ошибка Windows {Marshal.GetLastWin32Error()})");
        _volumeName = volumeName;

        var boot = new byte[512];
        ReadVolume(0, boot, 0, boot.Length);
        // The OEM id at bytes 3 to 10 is NTFS padded with four spaces.
        if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ")
        {
            _volumeError = $"том {volumeName} не NTFS";
            return;
        }

        // Values above 0x80 are a negated power of two: 0xF4 gives 256 - 244 = 12, so 4096
        // sectors.
        int sectorsPerCluster = boot[0x0D] > 0x80 ? 1 << (256 - boot[0x0D]) : boot[0x0D];
        // Bytes per sector at 0x0B times sectors per cluster, e.g. 512 × 8 = 4096.
        _bytesPerCluster = BitConverter.ToUInt16(boot, 0x0B) * sectorsPerCluster;
        sbyte clustersPerRecord = (sbyte)boot[0x40];
        // A positive value counts clusters; a negative one is a power of two in bytes, so 0xF6
        // (-10) gives 1 << 10 = 1024.
        _recordSize = clustersPerRecord > 0 ? clustersPerRecord * _bytesPerCluster : 1 << -clustersPerRecord;

        // Record 0 is the $MFT itself; its $DATA run list locates every other record.
        var mft = new byte[_recordSize];
        // The $MFT start cluster at 0x30 times the cluster size is the byte offset of record 0.
        ReadVolume(BitConverter.ToInt64(boot, 0x30) * _bytesPerCluster, mft, 0, mft.Length);
        // Fixups must come before parsing, because the last two bytes of each stride hold the
        // sequence number rather than data.
        string error = ApplyFixups(mft, 0);
        int data = error.Length > 0 ? -1 : FindAttribute(mft, 0x80);
        if (data < 0)
            _volumeError = error.Length > 0 ? error : "запись 0: нет $DATA у $MFT";
        else
            _mftRuns = DecodeRuns(mft, data);
    }

    private static long GetRecordNumber(string path)
    {
        // The file is opened with read, write and delete sharing, so this succeeds while other
        // programs hold it open.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (!GetFileInformationByHandle(file.SafeFileHandle, out var information))
            throw new MftAccessException($"не удалось получить номер записи {path} (ошибка Windows {Marshal.GetLastWin32Error()})");
        // The low 48 bits of the file index are the record number and the top 16 bits its sequence
        // number, so 0x0005000000000024 gives record 36.
        return ((long)information.FileIndexHigh << 32 | information.FileIndexLow) & 0xFFFFFFFFFFFF;
    }

    private static byte[] ReadRecord(long number, out string error)
    {
        // Record n lies at n × record size in the $MFT stream, e.g. 36 × 1024 = 36864; the buffer
        // is returned even when error is set.
        byte[] record = ReadStream(_mftRuns, number * _recordSize, _recordSize);
        error = ApplyFixups(record, number);
        // Bit 0 of the flags at 0x16 marks the record as in use.
        if (error.Length == 0 && (BitConverter.ToUInt16(record, 0x16) & 1) == 0)
            error = $"запись {number}: не используется";
        return record;
    }

    /// <summary>
    /// Restores the record in place, so it must run once per buffer; a second call would compare
    /// restored data with the sequence number. The array offset is at 4 and its entry count at 6.
    /// The first entry is the sequence number, and each later entry i holds the true last two bytes
    /// of stride i. A 1024-byte record has 3 entries, checking bytes 510-511 and 1022-1023.
    /// </summary>
    private static string ApplyFixups(byte[] record, long number)
    {
        if (Encoding.ASCII.GetString(record, 0, 4) != "FILE")
            return $"запись {number}: нет подписи FILE";
        int sequence = BitConverter.ToUInt16(record, 4);
        int count = BitConverter.ToUInt16(record, 6);
        for (int i = 1; i < count; i++)
        {
            int end = i * FixupStride - 2;
            // The length check stops an entry count that runs past the record.
            if (end + 2 > record.Length || record[end] != record[sequence] || record[end + 1] != record[sequence + 1])
                return $"запись {number}: неверная последовательность обновления";
            record[end] = record[sequence + 2 * i];
            record[end + 1] = record[sequence + 2 * i + 1];
        }
        return "";
    }

    /// <summary>
    /// Walks the attributes from the offset at 0x14, stepping by the length at +4, until the
    /// 0xFFFFFFFF end marker. A non-positive length also stops the walk, so it cannot loop. The
    /// name is read from its UTF-16 length at +9 and offset at +0x0A, so the default empty name
    /// matches only unnamed attributes. Returns the header position or -1.
    /// </summary>
    private static int FindAttribute(byte[] record, uint type, string name = "")
    {
        int position = BitConverter.ToUInt16(record, 0x14);
        while (position + 16 <= record.Length)
        {
            uint current = BitConverter.ToUInt32(record, position);
            int length = BitConverter.ToInt32(record, position + 4);
            if (current == 0xFFFFFFFF || length <= 0)
                break;
            if (current == type
                && Encoding.Unicode.GetString(record, position + BitConverter.ToUInt16(record, position + 0x0A), record[position + 9] * 2) == name)
                return position;
            position += length;
        }
        return -1;
    }

    private static List<(long Vcn, long Lcn, long Count)> DecodeRuns(byte[] record, int attribute)
    {
        var runs = new List<(long Vcn, long Lcn, long Count)>();
        // The run list offset is at +0x20 and the starting VCN at +0x10 of the non-resident
        // header.
        int position = attribute + BitConverter.ToUInt16(record, attribute + 0x20);
        long vcn = BitConverter.ToInt64(record, attribute + 0x10);
        long lcn = 0;
        // Each run opens with a byte whose low nibble is the size of its cluster count and whose
        // high nibble is the size of its signed LCN delta; a zero byte ends the list. Header 0x21
        // followed by 0x18 0x34 0x56 means 24 clusters starting 0x5634 clusters after the previous
        // run.
        while (record[position] != 0)
        {
            int lengthSize = record[position] & 0x0F;
            int offsetSize = record[position] >> 4;
            long count = ReadNumber(record, position + 1, lengthSize, false);
            // A run without an offset is sparse: it has no clusters on the volume.
            if (offsetSize > 0)
                lcn += ReadNumber(record, position + 1 + lengthSize, offsetSize, true);
            // Sparse runs leave lcn unchanged, so the next delta counts from the last run that has
            // clusters.
            runs.Add((vcn, offsetSize > 0 ? lcn : -1, count));
            vcn += count;
            position += 1 + lengthSize + offsetSize;
        }
        return runs;
    }

    private static long ReadNumber(byte[] bytes, int position, int size, bool signed)
    {
        // The bytes are little-endian. A signed value starts from all ones when the high bit of
        // its top byte is set, so 0xF0 0xFF gives -16.
        long value = signed && (bytes[position + size - 1] & 0x80) != 0 ? -1 : 0;
        for (int i = size - 1; i >= 0; i--)
            value = value << 8 | bytes[position + i];
        return value;
    }

    /// <summary>
    /// Copies the stream range piece by piece. Each pass turns the offset into a VCN and an offset
    /// within the cluster, finds the run covering it, and reads as far as that run allows. Sparse
    /// parts stay zero. An offset no run covers yields the default tuple with Count 0 and throws
    /// InvalidDataException, not MftAccessException.
    /// </summary>
    private static byte[] ReadStream(List<(long Vcn, long Lcn, long Count)> runs, long offset, int length)
    {
        var result = new byte[length];
        int done = 0;
        while (done < length)
        {
            long vcn = (offset + done) / _bytesPerCluster;
            int within = (int)((offset + done) % _bytesPerCluster);
            var run = runs.FirstOrDefault(r => vcn >= r.Vcn && vcn < r.Vcn + r.Count);
            if (run.Count == 0)
                throw new InvalidDataException($"смещение {offset + done} вне потока");
            int chunk = (int)Math.Min(length - done, (run.Vcn + run.Count - vcn) * _bytesPerCluster - within);
            if (run.Lcn >= 0)
                ReadVolume((run.Lcn + vcn - run.Vcn) * _bytesPerCluster + within, result, done, chunk);
            done += chunk;
        }
        return result;
    }

    /// <summary>
    /// Raw volume reads must start and end on sector boundaries, so the range is widened to
    /// 4096-byte multiples and the wanted slice is copied out. For example, offset 5000 with count
    /// 1024 reads 4096 bytes from 4096 and copies from byte 904.
    /// </summary>
    private static void ReadVolume(long offset, byte[] buffer, int index, int count)
    {
        long start = offset - offset % Alignment;
        int needed = (int)(offset + count - start);
        var sectors = new byte[(needed + Alignment - 1) / Alignment * Alignment];
        if (!SetFilePointerEx(_volume, start, out _, 0)
            || !ReadFile(_volume, sectors, (uint)sectors.Length, out uint read, IntPtr.Zero)
            || read < needed)
            throw new MftAccessException($"не удалось прочитать том {_volumeName} (ошибка Windows {Marshal.GetLastWin32Error()})");
        Buffer.BlockCopy(sectors, (int)(offset - start), buffer, index, count);
    }

    /// <summary>
    /// The owner offset at +4 counts from the start of the self-relative descriptor; 0 means no
    /// owner and gives an empty string.
    /// </summary>
    private static string GetOwnerSid(byte[] bytes, int descriptor)
    {
        int owner = BitConverter.ToInt32(bytes, descriptor + 4);
        return owner == 0 ? "" : new SecurityIdentifier(bytes, descriptor + owner).Value;
    }

    /// <summary>
    /// Finds the descriptor by security id in $Secure:$SDS (record 9). Its entries are 16-byte
    /// aligned in 256 KiB blocks, each followed by its mirror copy, whose entries give the offset of
    /// the original and so are passed over.
    /// </summary>
    private static string FindSecureOwner(uint securityId)
    {
        if (_sds == null)
        {
            byte[] secure = ReadRecord(9, out string error);
            int sds = error.Length > 0 ? -1 : FindAttribute(secure, 0x80, "$SDS");
            // Only a non-resident $SDS is read. Otherwise the owner stays empty and _sds stays
            // null, so the next call tries record 9 again.
            if (sds < 0 || secure[sds + 8] == 0)
                return "";
            // The stream's real size is the data size at +0x30 of the attribute header.
            _sds = ReadStream(DecodeRuns(secure, sds), 0, (int)BitConverter.ToInt64(secure, sds + 0x30));
        }

        const int block = 0x40000;
        long position = 0;
        while (position + 20 <= _sds.Length)
        {
            // Each entry header holds a hash at 0, the security id at 4, the entry's own offset at
            // 8, its length at 16 and the descriptor at 20.
            uint id = BitConverter.ToUInt32(_sds, (int)position + 4);
            long offset = BitConverter.ToInt64(_sds, (int)position + 8);
            int length = BitConverter.ToInt32(_sds, (int)position + 16);
            // Padding (a length below 20) or a mirror entry ends this block's use, and the
            // position jumps to the next 256 KiB boundary, e.g. 0x40010 goes to 0x80000.
            if (length < 20 || offset != position)
            {
                position = (position / block + 1) * block;
                continue;
            }
            if (id == securityId)
                return GetOwnerSid(_sds, (int)position + 20);
            // Entries are padded to 16 bytes, so a length of 108 advances 112.
            position += (length + 15) & ~15;
        }
        return "";
    }
}
