/*
 * Provides the low-level Windows pieces of a disk snapshot tool. Native declares kernel32 calls
 * and wraps them into helpers for opening devices, running device I/O controls with a growing
 * output buffer, switching a disk offline, and reading or writing at an absolute offset until
 * every byte is transferred. Crc32 computes a table-driven checksum that consumes eight bytes per
 * step. FsEntry holds one file system entry's metadata and derives a short German problem text for
 * files that need special handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace DiskSnap
{
// ---------------- Win32 ----------------
internal static class Native
{
  public const uint GENERIC_READ=0x80000000, GENERIC_WRITE=0x40000000, FILE_READ_ATTRIBUTES=0x80;
  public const uint FILE_SHARE_READ=1, FILE_SHARE_WRITE=2, FILE_SHARE_DELETE=4;
  public const uint OPEN_EXISTING=3;
  public const uint FILE_FLAG_BACKUP_SEMANTICS=0x02000000, FILE_FLAG_WRITE_THROUGH=0x80000000;
  public const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX=0x000700A0;
  public const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX=0x00070050;
  public const uint IOCTL_DISK_GET_LENGTH_INFO=0x0007405C;
  public const uint IOCTL_DISK_UPDATE_PROPERTIES=0x00070140;
  public const uint IOCTL_STORAGE_QUERY_PROPERTY=0x002D1400;
  public const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS=0x00560000;
  public const uint FSCTL_LOCK_VOLUME=0x00090018, FSCTL_UNLOCK_VOLUME=0x0009001c, FSCTL_DISMOUNT_VOLUME=0x00090020;
  public const uint FSCTL_GET_NTFS_VOLUME_DATA=0x00090064, FSCTL_GET_VOLUME_BITMAP=0x0009006F, FSCTL_GET_RETRIEVAL_POINTERS=0x00090073;
  public const uint FSCTL_ALLOW_EXTENDED_DASD_IO=0x00090083;
  public const int ERROR_INSUFFICIENT_BUFFER=122, ERROR_MORE_DATA=234, ERROR_NO_MORE_FILES=18;

  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="CreateFile")]
  public static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr sa,uint disposition,uint flags,IntPtr template);
  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="DeviceIoControl")]
  public static extern bool DeviceIoControl(SafeFileHandle h,uint code,byte[] inBuf,int inSize,byte[] outBuf,int outSize,out int returned,IntPtr overlapped);
  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="SetFilePointerEx")]
  public static extern bool SetFilePointerEx(SafeFileHandle h,long distance,out long newPos,uint method);
  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="FlushFileBuffers")]
  public static extern bool FlushFileBuffers(SafeFileHandle h);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="FindFirstVolume")]
  public static extern IntPtr FindFirstVolume(StringBuilder name,int len);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="FindNextVolume")]
  public static extern bool FindNextVolume(IntPtr h,StringBuilder name,int len);
  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="FindVolumeClose")]
  public static extern bool FindVolumeClose(IntPtr h);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumePathNamesForVolumeName")]
  public static extern bool GetVolumePathNamesForVolumeName(string volumeName,char[] buf,int len,out int needed);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumeInformation")]
  public static extern bool GetVolumeInformation(string root,StringBuilder label,int labelLen,out uint serial,out uint maxComp,out uint flags,StringBuilder fs,int fsLen);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumePathName")]
  public static extern bool GetVolumePathName(string file,StringBuilder buf,int len);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetVolumeNameForVolumeMountPoint")]
  public static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint,StringBuilder buf,int len);
  [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,EntryPoint="GetDiskFreeSpaceEx")]
  public static extern bool GetDiskFreeSpaceEx(string dir,out ulong available,out ulong total,out ulong free);

  /// <summary>
  /// Throws a Win32Exception carrying the last error code and the path instead of returning an
  /// invalid handle. Write mode adds GENERIC_WRITE and write-through. Sharing allows other readers
  /// and writers but not deletion.
  /// </summary>
  public static SafeFileHandle Open(string path,bool write)
  {
    uint access=GENERIC_READ|(write?GENERIC_WRITE:0);
    var h=CreateFile(path,access,FILE_SHARE_READ|FILE_SHARE_WRITE,IntPtr.Zero,OPEN_EXISTING,write?FILE_FLAG_WRITE_THROUGH:0,IntPtr.Zero);
    if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error(),"Öffnen fehlgeschlagen: "+path);
    return h;
  }
  /// <summary>
  /// Unlike Open, failure yields null rather than an exception, so the caller must check for it.
  /// Backup semantics lets the handle refer to a directory as well as a file, and the caller picks
  /// the access mask.
  /// </summary>
  public static SafeFileHandle TryOpen(string path,uint access)
  {
    var h=CreateFile(path,access,FILE_SHARE_READ|FILE_SHARE_WRITE|FILE_SHARE_DELETE,IntPtr.Zero,OPEN_EXISTING,FILE_FLAG_BACKUP_SEMANTICS,IntPtr.Zero);
    if(h.IsInvalid){h.Dispose();return null;}
    return h;
  }
  // variable-size output: grow until ERROR_INSUFFICIENT_BUFFER/MORE_DATA
  public static byte[] Ioctl(SafeFileHandle h,uint code,byte[] input,int outSize)
  {
    // Each failed attempt with a too-small buffer doubles outSize, for at most 12 attempts.
    // Starting at 1024 bytes, the last attempt uses 1024·2^11 = 2,097,152 bytes before null is
    // returned.
    for(int tries=0;tries<12;tries++,outSize*=2)
    {
      var outBuf=new byte[outSize]; int ret;
      bool ok=DeviceIoControl(h,code,input,input==null?0:input.Length,outBuf,outSize,out ret,IntPtr.Zero);
      // Trims the buffer to the bytes actually returned. A successful call that returns nothing
      // yields an empty, non-null array, so null always means failure.
      if(ok){ if(ret<outSize)Array.Resize(ref outBuf,ret); return outBuf; }
      int e=Marshal.GetLastWin32Error();
      if(e==ERROR_INSUFFICIENT_BUFFER||e==ERROR_MORE_DATA)continue;
      // Any error other than the two size errors ends the loop at once, because a larger buffer
      // would not help.
      return null;
    }
    return null;
  }
  /// <summary>
  /// Takes the disk offline or brings it back online. When persist is set, the change is marked to
  /// be kept rather than being temporary.
  /// </summary>
  public static bool SetDiskOffline(SafeFileHandle h,bool offline,bool persist)
  {
    // DISK_ATTRIBUTES: Version(4), Persist(1)+Pad(3), Attrs, Mask
    var buf=new byte[40];
    BitConverter.GetBytes(40).CopyTo(buf,0);
    buf[4]=(byte)(persist?1:0);
    BitConverter.GetBytes(offline?1UL:0UL).CopyTo(buf,8);   // Attrs
    // The mask selects only the bit given in Attrs, so the call leaves the disk's other attribute
    // bits unchanged.
    BitConverter.GetBytes(1UL).CopyTo(buf,16);              // Mask: OFFLINE
    // With outSize 0 every retry also asks for 0 bytes. Success therefore returns an empty array,
    // which compares unequal to null and reports true.
    return Ioctl(h,IOCTL_DISK_SET_DISK_ATTRIBUTES,buf,0)!=null;
  }
  public const uint IOCTL_DISK_SET_DISK_ATTRIBUTES=0x0007c0f4;
  /// <summary>
  /// Used for control codes that take no input and return no output. It returns the raw result, so
  /// the error code is still available from Marshal.GetLastWin32Error.
  /// </summary>
  public static bool IoctlNoData(SafeFileHandle h,uint code)
  { int r; return DeviceIoControl(h,code,null,0,null,0,out r,IntPtr.Zero); }

  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="ReadFile")]
  static extern bool ReadFile(SafeFileHandle h,IntPtr buf,int toRead,out int read,IntPtr overlapped);
  [DllImport("kernel32.dll",SetLastError=true,EntryPoint="WriteFile")]
  static extern bool WriteFile(SafeFileHandle h,IntPtr buf,int toWrite,out int written,IntPtr overlapped);
  public static void ReadAt(SafeFileHandle h,long offset,byte[] buf,int count)
  {
    long newPos;
    // Move method 0 positions from the start of the handle, so offset is absolute.
    if(!SetFilePointerEx(h,offset,out newPos,0))throw new Win32Exception(Marshal.GetLastWin32Error(),"Seek fehlgeschlagen @"+offset);
    // Pinning keeps the array at a fixed address while ReadFile writes through the raw pointer.
    // count must not exceed buf.Length, since the pointer arithmetic is not bounds-checked.
    var pin=GCHandle.Alloc(buf,GCHandleType.Pinned);
    try
    {
      int done=0;
      // ReadFile may return fewer bytes than requested, so the loop resumes at buf[done] until
      // count bytes have arrived.
      while(done<count)
      {
        int got;
        IntPtr ptr=Marshal.UnsafeAddrOfPinnedArrayElement(buf,done);
        if(!ReadFile(h,ptr,count-done,out got,IntPtr.Zero))
          throw new Win32Exception(Marshal.GetLastWin32Error(),"Lesefehler @"+(offset+done));
        // A successful read of zero bytes means nothing more can be read. Without this check the
        // loop would never end.
        if(got==0)throw new Exception("Unerwartetes Ende des Geräts @"+(offset+done));
        done+=got;
      }
    }
    finally{pin.Free();}
  }
  public static void WriteAt(SafeFileHandle h,long offset,byte[] buf,int count)
  {
    long newPos;
    // Same absolute seek as ReadAt, so each write starts at the given device offset.
    if(!SetFilePointerEx(h,offset,out newPos,0))throw new Win32Exception(Marshal.GetLastWin32Error(),"Seek fehlgeschlagen @"+offset);
    var pin=GCHandle.Alloc(buf,GCHandleType.Pinned);
    try
    {
      int done=0;
      while(done<count)
      {
        int wrote;
        IntPtr ptr=Marshal.UnsafeAddrOfPinnedArrayElement(buf,done);
        // WriteFile kann 0 Bytes ohne Fehler liefern
        if(!WriteFile(h,ptr,count-done,out wrote,IntPtr.Zero)||wrote==0)
          throw new Win32Exception(Marshal.GetLastWin32Error(),"Schreibfehler @"+(offset+done));
        done+=wrote;
      }
    }
    finally{pin.Free();}
  }
}

// ---------------- CRC32 ----------------
internal static class Crc32
{
  static readonly uint[] Table=MakeTable();
  /// <summary>
  /// Builds eight rows of 256 entries. Row 0 is the ordinary byte-at-a-time CRC-32 table for the
  /// reflected polynomial.
  /// </summary>
  static uint[] MakeTable()
  {
    uint[] t=new uint[256*8];
    for(uint i=0;i<256;i++)
    {
      uint c=i;
      for(int k=0;k<8;k++)c=(c&1)!=0?0xEDB88320^(c>>1):c>>1;
      t[i]=c;
    }
    // Row k is row k−1 advanced by one more zero byte. So t[k*256+i] is the CRC contribution of
    // byte i followed by k zero bytes, which is what lets Compute fold eight bytes at once.
    for(int i=0;i<256;i++)
      for(int k=1;k<8;k++)t[k*256+i]=(t[(k-1)*256+i]>>8)^t[(int)(t[(k-1)*256+i]&0xFF)];
    return t;
  }
  public static unsafe uint Compute(byte[] data,int offset,int count)
  {
    // Rejects ranges that fall outside data before any pointer is formed.
    if(offset<0||count<0||offset+count>data.Length)throw new ArgumentOutOfRangeException("count");
    uint crc=0xFFFFFFFF;
    // An empty range returns 0, which matches the value the normal path gives for no input
    // (0xFFFFFFFF^0xFFFFFFFF).
    if(count==0)return 0;
    fixed(uint* tp=Table)fixed(byte* dp0=data)
    { // 8-byte steps: eight table rows per step
      byte* p=dp0+offset,e=p+count;
      for(;p+8<=e;p+=8)
      {
        // The running CRC is XORed into the first four bytes, read as one little-endian word. The
        // next four bytes are read unchanged.
        uint lo=crc^*(uint*)p,hi=*(uint*)(p+4);
        // The first byte of the step is furthest from the end, so it uses row 7 (offset 1792 =
        // 7·256). The eighth byte uses row 0.
        crc=tp[1792+(lo&0xFF)]^tp[1536+((lo>>8)&0xFF)]^tp[1280+((lo>>16)&0xFF)]^tp[1024+(lo>>24)]
           ^tp[768+(hi&0xFF)]^tp[512+((hi>>8)&0xFF)]^tp[256+((hi>>16)&0xFF)]^tp[hi>>24];
      }
      // Bytes left over after the 8-byte steps go one at a time. For count 13 that is one 8-byte
      // step followed by 5 single-byte steps.
      for(;p<e;p++)crc=tp[((crc^*p)&0xFF)]^(crc>>8);
    }
    // The final inversion pairs with the 0xFFFFFFFF start value.
    return crc^0xFFFFFFFF;
  }
}

// ---------------- NTFS (nur lesend) ----------------
internal class FsEntry
{
  /// <summary>
  /// One node of a file system tree: identity, parent link, name, size, times, attributes,
  /// children, and internal fields used for reading file contents.
  /// </summary>
  public long Id;
  internal string ProblemText=null;
  public string Name;
  public long Parent=-1;
  public int NameSpace=-1;
  public bool IsDir;
  public long Size;
  public DateTime Modified;
  internal DateTime CreatedTime=DateTime.MinValue;
  public uint Attributes;
  public List<FsEntry> Children;

  internal bool Ext;
  internal uint Inode;
  internal long Ino;
  internal long Subvol;
  internal bool Loaded;
  internal long InitSize=-1;
  /// <summary>
  /// True only for entries that do not have Ext set, have an Id below 24, and have a name starting
  /// with "$".
  /// </summary>
  public bool IsSystem
  { get{return !Ext&&Id<24&&Name!=null&&Name.StartsWith("$");} }
  internal List<long[]> FilePieces;
  internal byte[] Resident;
  internal bool NonResident;
  internal List<long[]> Runs;
  internal bool Compressed;
  internal bool Encrypted;
  internal int CompUnit;
  internal uint ReparseTag;
  /// <summary>
  /// An explicitly set ProblemText takes precedence over everything else. Otherwise directories
  /// never report a problem, and for files encryption is checked before the two reparse tags that
  /// produce their own messages.
  /// </summary>
  public string Problem
  { get
    {
      if(ProblemText!=null)return ProblemText;
      if(IsDir)return null;
      if(Encrypted)return "EFS-verschlüsselt";
      if(ReparseTag==0x80000017)return "von Windows komprimiert (CompactOS/WOF)";
      if(ReparseTag==0x9000001A)return "Cloud-Platzhalter (OneDrive)";
      return null;
    }
  }
}

}
