/*
 * Wraps virtdisk.dll to create, open, attach, detach and query VHD/VHDX files, and builds a disk
 * writer on top of it. Each call fills a zeroed unmanaged parameter block by byte offset, passes
 * it to the API, frees it in finally, and turns a non-zero result into a Win32Exception.
 * VirtDiskWriter creates the file, attaches it without a drive letter, opens the resulting
 * physical disk and writes to it. Finish flushes, closes the device, runs BeforeDetach and
 * detaches; Abort detaches and deletes the file.
 */
namespace DiskSnap;

using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Zugriff auf virtdisk.dll – legt VHD/VHDX-Dateien an, öffnet sie,
/// hängt sie an und trennt sie wieder.</summary>
internal static class VirtDisk
{
    private static readonly Guid VendorMicrosoft = new("EC984AEC-A0F9-47E9-901F-71415A66345B");

    /// <summary>
    /// The layout follows the API's storage-type structure: a 32-bit device id followed by the
    /// vendor GUID.
    /// </summary>
    private struct StorageType
    {
        [MarshalAs(UnmanagedType.U4)] public int DeviceId;
        public Guid VendorId;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int CreateVirtualDisk(ref StorageType type, string path, int access,
        IntPtr sd, int flags, int psFlags, IntPtr parameters, IntPtr overlapped,
        out SafeFileHandle handle);
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int OpenVirtualDisk(ref StorageType type, string path, int access,
        int flags, IntPtr parameters, out SafeFileHandle handle);
    [DllImport("virtdisk.dll")]
    private static extern int AttachVirtualDisk(SafeFileHandle handle, IntPtr sd, int flags,
        int psFlags, IntPtr parameters, IntPtr overlapped);
    [DllImport("virtdisk.dll")]
    private static extern int DetachVirtualDisk(SafeFileHandle handle, int flags, int psFlags);
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern int GetVirtualDiskPhysicalPath(SafeFileHandle handle, ref int size,
        System.Text.StringBuilder path);

    private static void Check(int err, string what)
    {
        // The message joins the step name with the system text for the error code.
        if (err != 0) throw new System.ComponentModel.Win32Exception(err, what + ": " + new System.ComponentModel.Win32Exception(err).Message);
    }

    /// <summary>
    /// The device id is chosen by the vhdx flag, and both kinds use the same vendor GUID.
    /// </summary>
    private static StorageType Type(bool vhdx) =>
        new() { DeviceId = vhdx ? 3 : 2, VendorId = VendorMicrosoft };

    public static SafeFileHandle Create(string path, long size, int sectorSize, bool vhdx)
    {
        var ty = Type(vhdx);
        IntPtr p = Marshal.AllocHGlobal(256);
        try
        {
            // The block is zeroed first, so every field not written below stays zero.
            for (int i = 0; i < 256; i += 8) Marshal.WriteInt64(p, i, 0);
            Marshal.WriteInt32(p, 0, 2);                        // CREATE_VIRTUAL_DISK_VERSION_2
            Marshal.WriteInt64(p, 24, size);                    // MaximumSize
            Marshal.WriteInt32(p, 32, 0);                       // BlockSizeInBytes
            Marshal.WriteInt32(p, 36, sectorSize);              // SectorSizeInBytes
            Marshal.WriteInt32(p, 40, vhdx ? 4096 : 512);       // PhysicalSectorSize
            Check(CreateVirtualDisk(ref ty, path, 0, IntPtr.Zero, 0, 0, p, IntPtr.Zero, out var h),
                "Virtuelle Platte anlegen");
            return h;
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    public static SafeFileHandle Open(string path, bool readOnly)
    {
        // The format is inferred from the extension alone; any path not ending in .vhdx is opened
        // as VHD.
        var ty = Type(path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase));
        IntPtr p = Marshal.AllocHGlobal(32);
        try
        {
            for (int i = 0; i < 32; i += 8) Marshal.WriteInt64(p, i, 0);
            Marshal.WriteInt32(p, 0, 2);
            // The field at offset 8 is set to 1 only for read-only opens.
            Marshal.WriteInt32(p, 8, readOnly ? 1 : 0);
            Check(OpenVirtualDisk(ref ty, path, 0, 0, p, out var h), "Virtuelle Platte öffnen");
            return h;
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    public static void Attach(SafeFileHandle h, bool readOnly)
    {
        IntPtr p = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt64(p, 0, 0); Marshal.WriteInt64(p, 8, 0);
            Marshal.WriteInt32(p, 0, 1);                        // ATTACH_VERSION_1
            // The disk is attached without a drive letter, and read-only only when requested.
            int flags = 0x00000002 /* NO_DRIVE_LETTER */ | (readOnly ? 0x00000001 : 0);
            Check(AttachVirtualDisk(h, IntPtr.Zero, flags, 0, p, IntPtr.Zero), "Virtuelle Platte anhängen");
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    public static void Detach(SafeFileHandle h) =>
        Check(DetachVirtualDisk(h, 0, 0), "Virtuelle Platte trennen");

    public static string PhysicalPath(SafeFileHandle h)
    {
        // size counts bytes: 1024 bytes match the 512 UTF-16 characters reserved in the
        // StringBuilder.
        int size = 1024;
        var sb = new System.Text.StringBuilder(512);
        Check(GetVirtualDiskPhysicalPath(h, ref size, sb), "Pfad der virtuellen Platte");
        return sb.ToString();
    }
}

/// <summary>Schreibt in eine neu angelegte VHD/VHDX-Datei, die dafür als Platte
/// angehängt und danach wieder getrennt wird.</summary>
internal class VirtDiskWriter : IDiskWriter
{
    private readonly string path;
    private SafeFileHandle vdisk;
    private SafeFileHandle dev;
    /// <summary>
    /// Device path reported for the attached disk; a path ending in PhysicalDrive3 gives DiskNumber
    /// 3.
    /// </summary>
    public string PhysicalPath;
    /// <summary>
    /// Invoked by Finish after the device handle is closed, while the disk is still attached.
    /// </summary>
    public Action<VirtDiskWriter> BeforeDetach;
    /// <summary>
    /// Stays -1 when the physical path contains no PhysicalDrive text.
    /// </summary>
    public int DiskNumber = -1;

    public VirtDiskWriter(string file, long size, int sectorSize, bool vhdx)
    {
        path = System.IO.Path.GetFullPath(file);
        if (System.IO.File.Exists(path))
            throw new System.IO.IOException("Die Datei gibt es schon: " + path);
        // The maximum size is rounded up to whole sectors: 1000 bytes with 512-byte sectors gives
        // 1024.
        vdisk = VirtDisk.Create(path, (size + sectorSize - 1) / sectorSize * sectorSize, sectorSize, vhdx);
        try
        {
            VirtDisk.Attach(vdisk, false);
            PhysicalPath = VirtDisk.PhysicalPath(vdisk);
            int at = PhysicalPath.IndexOf("PhysicalDrive", StringComparison.OrdinalIgnoreCase);
            if (at >= 0) DiskNumber = int.Parse(PhysicalPath.Substring(at + "PhysicalDrive".Length));
            dev = Native.Open(PhysicalPath, true);
        }
        catch
        {
            // Abort closes any handles, detaches and deletes the new file before the exception
            // continues.
            Abort();
            throw;
        }
    }

    public void Write(long offset, byte[] buf, int off, int count)
    {
        // Native.WriteAt takes no start index, so a buffer with a non-zero offset is copied to
        // start at 0.
        if (off != 0)
        {
            var copy = new byte[count];
            Buffer.BlockCopy(buf, off, copy, 0, count);
            buf = copy;
        }
        Native.WriteAt(dev, offset, buf, count);
    }

    public void Finish()
    {
        // Data is flushed and the disk properties refreshed while the device handle is still open.
        Native.FlushFileBuffers(dev);
        Native.IoctlNoData(dev, 0x00070140);                    // IOCTL_DISK_UPDATE_PROPERTIES
        dev.Dispose();
        dev = null;
        BeforeDetach?.Invoke(this);
        VirtDisk.Detach(vdisk);
        vdisk.Dispose();
        vdisk = null;
    }

    public void Abort()
    {
        if (dev != null) { dev.Dispose(); dev = null; }
        if (vdisk != null)
        {
            // Detach and delete errors are swallowed, so Abort does not throw over the exception
            // that led to it.
            try { VirtDisk.Detach(vdisk); } catch { }
            vdisk.Dispose();
            vdisk = null;
        }
        try { System.IO.File.Delete(path); } catch { }
    }

    /// <summary>
    /// Only closes handles; it neither detaches the disk nor deletes the file.
    /// </summary>
    public void Dispose()
    {
        if (dev != null) dev.Dispose();
        if (vdisk != null) vdisk.Dispose();
    }
}
