/*
 * Reads and changes a FAT-style volume split across files. The header and allocation table are in
 * Data0001; the cluster area runs from Data0002 onward. All state is static and shared by every
 * method. initialize_io opens the streams, ReadHeader derives the layout into fsinfo, and
 * load_dirents fills dirents with the 64-byte entries at the current directory offset pwd. FAT
 * entries are read and written on hio at global_offset + cluster*4 + fatstart, while cluster data
 * goes through set_cio, which treats the data files as one concatenated address space. Extract,
 * inject, delete, newfolder and mv follow or build FAT chains, write clusters and entries, then
 * reload dirents.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EndianIO = EasyIO.Class1.EndianIO;
using EndianReader = EasyIO.Class1.EndianReader;
using EndianWriter = EasyIO.Class1.EndianWriter;
using EndianType = EasyIO.Class1.EndianType;

public class class1
{
    /// <summary>
    /// Must be assigned before extract or inject, which set its range and value for each cluster
    /// they copy.
    /// </summary>
    public static ProgressBar progress;
    /// <summary>
    /// Added to every absolute address: the header, FAT entries on hio, and cluster offsets passed
    /// to set_cio. The pwd and dirent offsets stored elsewhere exclude it.
    /// </summary>
    public static long global_offset = 0;
    //Setup directory entry struct
    public struct dirent
    {
        /// <summary>
        /// Besides the name length, 0xFF or 0xE5 here makes load_dirent mark the slot open, and
        /// recursive extract also skips 0x00.
        /// </summary>
        public byte namelen;
        /// <summary>
        /// Bit 0x10 marks a directory everywhere in this class.
        /// </summary>
        public byte flags;
        public string name;
        /// <summary>
        /// First cluster of the entry's FAT chain. Cluster n's data starts at (n-1)*cluster_size +
        /// calcadd in the data space.
        /// </summary>
        public uint fstart;
        public uint fsize;
        public ushort cdate;
        public ushort ctime;
        public ushort adate;
        public ushort atime;
        public ushort udate;
        public ushort utime;
        /// <summary>
        /// Derived from namelen on load and never written back by write_dirent.
        /// </summary>
        public bool open;
        /// <summary>
        /// The entry's position relative to global_offset, used by deletefile and mv to rewrite it
        /// in place.
        /// </summary>
        public long offset;
    };
    /// <summary>
    /// Holds the directory loaded last. Every cd, cd_dot_dot, delete, inject and rename reloads it,
    /// so an index into it is only valid until the next reload.
    /// </summary>
    public static dirent[] dirents = new dirent[256];
    //Setup dirmap directory map struct
    public struct dirmap
    {
        /// <summary>
        /// Position in dirents for a caller-side index. cd, extract, deletefile and mv translate
        /// through this table, while the _raw variants index dirents directly.
        /// </summary>
        public int direntnumber;
    };
    public static dirmap[] dirmaps = new dirmap[256];
    //Setup simple error return struct
    public struct error
    {
        /// <summary>
        /// 0 on success, -1 on failure.
        /// </summary>
        public int ret;
        public string errorstring;
        public string funct;
    };
    public struct info
    {
        /// <summary>
        /// Copy of fsheader taken by ReadHeader.
        /// </summary>
        public header bootinfo;
        /// <summary>
        /// Offset of the current directory's entries, relative to global_offset.
        /// </summary>
        public long pwd;
        /// <summary>
        /// Bytes per FAT entry: entry n sits at fatstart + n*4.
        /// </summary>
        public byte fatmult;
        public uint fatstart;
        public uint fatsize;
        public uint rootstart;
        public uint cluster_size;
        /// <summary>
        /// Added after (cluster-1)*cluster_size to locate a cluster; ReadHeader sets it to 0x1000
        /// or 0.
        /// </summary>
        public long calcadd;
    };
    /// <summary>
    /// Only the stream objects are closed; the readers and writers share those same streams.
    /// </summary>
    public static void destroy_io()
    {
        //Close what initialize_io opened
        hio.Close();
        for (int i = 0; i < nios.Length; i++)
        {
            nios[i].Close();
        }
    }
    public static error initialize_io(string fpath)
    {
        error err;
        String[] files = Directory.GetFiles(fpath);
        // The count is the directory's file total minus two, and streams are named from Data0002
        // upward; for example, five files give Data0002, Data0003 and Data0004.
        int io_streams_count = files.Length - 2;
        nios = new EndianIO[io_streams_count];
        nrs = new EndianReader[io_streams_count];
        nws = new EndianWriter[io_streams_count];
        for (int i = 0; i < io_streams_count; i++)
        {
            // nios[0] is Data0002, and array order is the address order set_cio walks through.
            nios[i] = new EndianIO(fpath + "/Data" + Convert.ToString(i + 2).PadLeft(4, '0'), EndianType.BigEndian);
            nios[i].Open();
            nrs[i] = new EndianReader(nios[i].Stream, EndianType.BigEndian);
            nws[i] = new EndianWriter(nios[i].Stream, EndianType.BigEndian);
        }
        //Setup centeral handeling IO context
        hio = new EndianIO(fpath + "/Data0001", EndianType.BigEndian);
        hio.Open();
        hr = new EndianReader(hio.Stream, EndianType.BigEndian);
        hw = new EndianWriter(hio.Stream, EndianType.BigEndian);

        // ret is always 0 here.
        err.ret = 0;
        err.errorstring = "";
        err.funct = "initialize_io";
        return err;
    }
    //Setup fs header struct
    public struct header
    {
        /// <summary>
        /// First four bytes of the header, read as ASCII.
        /// </summary>
        public string ident;
        public uint volid;
        public uint spc; //Sectors per cluster
        public uint nfat;
        public ushort zero;
    };
    //Setup storage for the global information
    public static header fsheader;
    /// <summary>
    /// Data files in address order; see set_cio.
    /// </summary>
    public static EndianIO[] nios;
    public static EndianReader[] nrs;
    public static EndianWriter[] nws;
    /// <summary>
    /// Data0001: holds the header at global_offset and the FAT at global_offset + fatstart.
    /// </summary>
    public static EndianIO hio;
    public static EndianReader hr;
    public static EndianWriter hw;
    public static info fsinfo;
    /// <summary>
    /// Needs initialize_io first, because it reads through hio and calls set_cio.
    /// </summary>
    public static void ReadHeader()
    {
        hio.Stream.Position = global_offset;
        fsheader.ident = hr.ReadAsciiString(4);
        fsheader.volid = hr.ReadUInt32();
        fsheader.spc = hr.ReadUInt32();
        fsheader.nfat = hr.ReadUInt32();
        fsheader.zero = hr.ReadUInt16();
        // The FAT size is counted as everything in Data0001 past its first 0x1000 bytes.
        fsinfo.fatsize = (uint)hio.Stream.Length - 0x1000;
        fsinfo.fatmult = 4;
        fsinfo.fatstart = 0x1000;
        // rootstart is never assigned in this class, so pwd starts at 0, the start of the data
        // address space.
        fsinfo.pwd = fsinfo.rootstart;
        fsinfo.bootinfo = fsheader;
        // Uses 0x200 bytes per sector, so spc 32 gives 0x4000-byte clusters.
        fsinfo.cluster_size = fsinfo.bootinfo.spc * 0x200;
        fsinfo.calcadd = 0x1000;
        // Offset 0 of the data space, without global_offset. If any of its first three bytes is
        // nonzero, calcadd becomes 0; otherwise cluster 1 starts at 0x1000. The single | makes all
        // three reads happen.
        set_cio(0);
        if ((cr.ReadByte() != 0x00) | (cr.ReadByte() != 0x00) | (cr.ReadByte() != 0x00))
        {
            fsinfo.calcadd = 0;
        }

    }
    //Setup dirent loading
    public static dirent load_dirent(long offset)
    {
        // The offset is relative to global_offset. Layout: namelen byte, flags byte, then namelen
        // name bytes from +2; fstart, fsize and six ushorts run from +44 to +64.
        set_cio(global_offset + offset);
        dirent ret;
        ret.namelen = cr.ReadByte();
        ret.flags = cr.ReadByte();
        ret.name = cr.ReadAsciiString(ret.namelen);
        // A fixed jump to +44, whatever the name length.
        set_cio(global_offset + offset + 44);
        ret.fstart = cr.ReadUInt32();
        ret.fsize = cr.ReadUInt32();
        ret.cdate = cr.ReadUInt16();
        ret.ctime = cr.ReadUInt16();
        ret.adate = cr.ReadUInt16();
        ret.atime = cr.ReadUInt16();
        ret.udate = cr.ReadUInt16();
        ret.utime = cr.ReadUInt16();
        if (ret.namelen == 0xFF)
        {
            ret.open = true;
        }
        else
        {
            ret.open = false;
        }
        // 0xE5 is the mark that deletefile and deletefile_raw write into this byte.
        if (ret.namelen == 0xE5)
        {
            ret.open = true;
        }
        ret.offset = offset;
        return ret;
    }
    //Setup directory entry loader
    public static void load_dirents_at_offset(long offset)
    {
        // Always 256 entries of 0x40 bytes, which is 0x4000 bytes whatever the cluster size.
        for (int i = 0; i < 256; i++)
        {
            dirents[i] = load_dirent(offset + (i * 0x40));
        }
    }
    //Setup current working directory loader
    public static void load_dirents()
    {
        load_dirents_at_offset(fsinfo.pwd);
    }
    public static error cd(int index) //Takes index from dirmap
    {
        // For a directory, pushes the old pwd and moves to its first cluster. With fstart 3,
        // cluster_size 0x4000 and calcadd 0x1000: 2*0x4000 + 0x1000 = 0x9000. A non-directory
        // returns -1 and leaves pwd unchanged.
        index = dirmaps[index].direntnumber;
        error ret;
        if ((dirents[index].flags & 0x10) == 0x10)
        {
            // dotdottable holds 100 offsets, so a 101st nested cd throws IndexOutOfRangeException.
            dotdottable[dotdotcount] = fsinfo.pwd;
            dotdotcount++;
            fsinfo.pwd = (Convert.ToInt64(dirents[index].fstart-1) * (Convert.ToInt64(fsinfo.cluster_size))) + (fsinfo.calcadd);
            load_dirents();
            ret.errorstring = "";
            ret.funct = "cd";
            ret.ret = 0;
            return ret;
        }
        else
        {
            ret.errorstring = "Not a directory";
            ret.funct = "cd";
            ret.ret = -1;
            return ret;
        }

    }
    public static error cd_raw(int index) //Takes index straight from dirent
    {
        // Returns ret 0 even when the entry is not a directory, so callers cannot tell from ret
        // whether pwd changed.
        error ret;
        if ((dirents[index].flags & 0x10) == 0x10)
        {
            dotdottable[dotdotcount] = fsinfo.pwd;
            dotdotcount++;
            fsinfo.pwd = (Convert.ToInt64(dirents[index].fstart-1) * (Convert.ToInt64(fsinfo.cluster_size))) + (fsinfo.calcadd);
            load_dirents();

        }
        ret.ret = 0;
        ret.errorstring = "";
        ret.funct = "cd_raw";
        return ret;
    }
    public static error cd_dot_dot()
    {
        error ret;
        // Pops the last pushed parent offset. At depth 0 it returns -1 and changes nothing.
        if (!(dotdotcount == 0))
        {
            fsinfo.pwd = dotdottable[dotdotcount - 1];
            dotdotcount--;
            load_dirents();
            ret.ret = 0;
            ret.errorstring = "";
            ret.funct = "cd_dot_dot";
            return ret;
        }
        else
        {
            ret.ret = -1;
            ret.errorstring = "Dont try to cd.. from the root directory";
            ret.funct = "cd_dot_dot";
            return ret;
        }
        
    }
    //Setup file extractor, can get both files and directories
    public static void extract(int index, string outfile)//Takes index from dirmap
    {
        // Directories are copied recursively into a folder named outfile. A file is written
        // cluster by cluster, then cut to fsize: with fsize 0x5000 and 0x4000 clusters, two
        // clusters (0x8000 bytes) are written, then trimmed to 0x5000.
        index = dirmaps[index].direntnumber;
        Console.WriteLine("The file is " + Convert.ToString(dirents[index].fsize) + " bytes long");
        if ((dirents[index].flags & 0x10) == 0x10)
        {
            //User did choose a directory to extract instead of a file
            recurisive_extract(outfile, index);
        }
        else
        {
            //User did not choose a directory, so we extract a file
            uint[] clusters;
            clusters = fat_chain_build(dirents[index].fstart);
            byte[] tempb = new byte[fsinfo.cluster_size];
            EndianIO output = new EndianIO(outfile, EndianType.BigEndian);
            output.Open();
            EndianWriter o = new EndianWriter(output.Stream, EndianType.BigEndian);
            progress.Minimum = 0;
            progress.Maximum = clusters.Length;
            for (int i = 0; i <= clusters.Length - 1; i++)
            {
                progress.Value = i;
                progress.Update();
                // Cluster 3 with 0x4000 clusters and calcadd 0x1000 is read from global_offset +
                // 0x9000.
                set_cio(global_offset + (Convert.ToInt64(clusters[i] - 1) * Convert.ToInt64(fsinfo.cluster_size)) + fsinfo.calcadd);
                tempb = cr.ReadBytes(Convert.ToInt32(fsinfo.cluster_size));
                // Each cluster lands at its chain position, so the output is contiguous even when
                // the clusters are not.
                output.Stream.Position = i * fsinfo.cluster_size;
                o.Write(tempb);
            }
            output.Close();
            // Convert.ToInt32 throws OverflowException when fsize exceeds int.MaxValue.
            trimfile(outfile, Convert.ToInt32(dirents[index].fsize));
            load_dirents();
            progress.Value = progress.Maximum;
        }
    }
    //Setup raw file extractor
    public static void raw_extract(int index, string outfile)
    {
        // Same copy as extract's file branch, but it takes a dirents index directly and leaves the
        // progress bar alone; recursive extract uses it.
        uint[] clusters;
        clusters = fat_chain_build(dirents[index].fstart);
        byte[] tempb = new byte[fsinfo.cluster_size];
        EndianIO output = new EndianIO(outfile, EndianType.BigEndian);
        output.Open();
        EndianWriter o = new EndianWriter(output.Stream, EndianType.BigEndian);
        for (int i = 0; i <= clusters.Length - 1; i++)
        {
            set_cio(global_offset + (Convert.ToInt64(clusters[i] - 1) * Convert.ToInt64(fsinfo.cluster_size)) + fsinfo.calcadd);
            tempb = cr.ReadBytes(Convert.ToInt32(fsinfo.cluster_size));
            output.Stream.Position = i * fsinfo.cluster_size;
            o.Write(tempb);
        }
        output.Close();
        trimfile(outfile, Convert.ToInt32(dirents[index].fsize));
        load_dirents();
    }
    //Setup fat entry reader
    public static uint readfat(uint cluster)
    {
        long fat_jump;
        // Cluster 5 maps to 5*4 + 0x1000 = 0x1014 past global_offset in Data0001.
        fat_jump = (cluster * fsinfo.fatmult) + fsinfo.fatstart;
        hio.Stream.Position = global_offset + fat_jump;
        return hr.ReadUInt32();
    }
    //Build a fat chain based off of the start block of a file
    public static uint[] fat_chain_build(uint startc)
    {

        // Follows FAT links from startc until an entry equals 0xFFFFFFFF. Trace with FAT[7]=9 and
        // FAT[9]=0xFFFFFFFF from 7: outi [7]; reading FAT[7] adds 9; reading FAT[9] stops. Result:
        // [7,9].
        uint[] outi = new uint[1];
        uint work;
        uint tempi;
        int count;
        bool break_nexit;
        work = startc;
        hio.Stream.Position = global_offset + (work * fsinfo.fatmult) + fsinfo.fatstart;
        tempi = hr.ReadUInt32();
        count = 1;
        break_nexit = false;
        outi[0] = startc;

        do
        {
            hio.Stream.Position = global_offset + (work * fsinfo.fatmult) + fsinfo.fatstart;
            tempi = hr.ReadUInt32();
            // Grows one slot ahead each pass; the resize after the loop drops the slot left unused
            // when the end marker is read.
            Array.Resize(ref outi, count + 1);
            if (tempi == 0xFFFFFFFF)
            {
                break_nexit = true;

            }
            else
            {
                outi[count] = tempi;
                work = tempi;
                count = count + 1;
                break_nexit = false;
            }
        } while (!(break_nexit));

        Array.Resize(ref outi, count);

        return outi;
    }
    //Setup file sealer
    public static void trimfile(string fpath, int length)
    {

        // Reads the first length bytes into memory, deletes the file, then recreates it holding
        // only those bytes.
        byte[] adata;
        EndianIO zio = new EndianIO(fpath, EndianType.BigEndian);
        zio.Open();
        EndianReader zr = new EndianReader(zio.Stream, EndianType.BigEndian);
        adata = zr.ReadBytes(length);
        zio.Close();
        File.Delete(fpath);
        EndianIO zio2 = new EndianIO(fpath, EndianType.BigEndian);
        zio2.Open();
        EndianWriter zw = new EndianWriter(zio2.Stream, EndianType.BigEndian);
        zw.Write(adata);
        zio2.Close();
    }
    //Setup fat link builder
    public static uint find_open_fat(uint startc)
    {
        // Scans entries upward from startc and returns the first cluster whose entry is 0. It does
        // not mark that entry as used.
        bool breaknexit = false;
        uint place = startc;

        do
        {
            hio.Stream.Position = global_offset + place * fsinfo.fatmult + fsinfo.fatstart;
            uint entr = hr.ReadUInt32();
            if (entr == 0)
            {
                breaknexit = true;
            }
            else
            {
                place++;
            }

        } while (!breaknexit);


        return place;
    }
    //Setup open cluster chain builder
    public static uint[] open_clusters_build(int number)
    {
        uint start = 5;
        uint[] rets = new uint[1];
        // Runs for a = 0..number, so it returns number+1 clusters. Each search starts one past the
        // previous hit, giving ascending, distinct clusters even though none is marked until
        // link_cluster_chain.
        for (int a = 0; a <= number; a++)
        {
            Array.Resize(ref rets, a + 1);
            rets[a] = find_open_fat(start);
            start = rets[a] + 1;
        }
        return rets;
    }
    //Setup file injector
    public static int inject(string fpath, bool isdirent)
    {
        // Returns -1 when the current listing has no open slot. A host directory becomes a new
        // folder there, then its contents are injected inside it.
        if (!((find_open_dirent()) == -1))
        {

            if (Directory.Exists(fpath))
            {
                newfolder(find_open_dirent(), Path.GetFileName(fpath));
                if (!(recurisive_inject(fpath) == 0))
                {
                    return -1;
                }

            }
            else
            {
                uint[] clusters;
                EndianIO imp = new EndianIO(fpath, EndianType.BigEndian);
                imp.Open();
                EndianReader fr = new EndianReader(imp.Stream, EndianType.BigEndian);
                FileInfo fi = new FileInfo(fpath);
                //Calculate the number of cluster it will take to store the file
                long clusternum = (fi.Length / fsinfo.cluster_size);
                clusters = open_clusters_build(Convert.ToInt32(clusternum));
                // Linking first makes these entries nonzero, so later find_open_fat searches skip
                // them.
                link_cluster_chain(clusters);
                byte[] dat = new byte[fsinfo.cluster_size];
                progress.Value = 0;
                for (int i = 0; i <= clusters.Length - 1; i++)
                {
                    progress.Value = i;
                    //Handle writting to the system
                    progress.Minimum = 0;
                    progress.Maximum = clusters.Length;
                    progress.Update();
                    imp.Stream.Position = i * fsinfo.cluster_size;
                    dat = fr.ReadBytes(Convert.ToInt32(fsinfo.cluster_size));
                    imp.Stream.Position = i * fsinfo.cluster_size;
                    // The same cluster-to-offset mapping as offet_jump.
                    set_cio(global_offset + (Convert.ToInt64(clusters[i] - 1) * Convert.ToInt64(fsinfo.cluster_size)) + fsinfo.calcadd);
                    cw.Write(dat);
                }
                imp.Close();
                progress.Value = progress.Maximum;
                //Handle dirents
                long open_addy = find_open_dirent(); //Get the dirent changed later
                // dirents[0] serves only as a template; every field write_dirent stores is
                // overwritten below.
                dirent ndirent = dirents[0];
                ndirent.adate = 0;
                ndirent.atime = 0;
                ndirent.cdate = 0;
                ndirent.ctime = 0;
                ndirent.flags = 0;
                if (isdirent)
                {
                    ndirent.flags = 0x10;
                }
                if (isdirent)
                {
                    ndirent.fsize = 0;
                }
                // The stored size is always the source file's length, including when isdirent is
                // set.
                ndirent.fsize = Convert.ToUInt32(fi.Length);
                Console.WriteLine("New file size is " + Convert.ToString(ndirent.fsize) + " Bytes");
                ndirent.fstart = clusters[0];
                ndirent.name = Path.GetFileName(fpath);
                // Convert.ToByte throws OverflowException for names longer than 255 characters.
                ndirent.namelen = Convert.ToByte(ndirent.name.Length);
                ndirent.udate = 0;
                ndirent.utime = 0;
                write_dirent(ndirent, open_addy);
                load_dirents();
            }
            return 0;
        }
        else
        {
            return -1;
        }
    }
    //Setup file padder for injecting
    public static void padthefile(string fpath)
    {
        // Zero-extends the file past its length to a cluster multiple. The increment runs before
        // the test, so 0x3000 becomes 0x4000 and 0x4000 becomes 0x8000 with 0x4000 clusters.
        EndianIO payload = new EndianIO(fpath, EndianType.BigEndian);
        payload.Open();
        EndianWriter pw = new EndianWriter(payload.Stream, EndianType.BigEndian);
        EndianReader pr = new EndianReader(payload.Stream, EndianType.BigEndian);
        FileInfo pi = new FileInfo(fpath);
        long paysize = pi.Length;
        //Round up to nearest cluster
        do
        {
            paysize++;
        } while (!(paysize % fsinfo.cluster_size == 0));
        byte[] temppay = new byte[paysize];
        payload.Stream.Position = 0;
        byte[] temph = pr.ReadBytes(Convert.ToInt32(pi.Length));
        Array.Copy(temph, temppay, temph.Length);
        payload.Stream.Position = 0;
        pw.Write(temppay);
        payload.Close();
    }
    public static void link_cluster_chain(uint[] clusters)
    { 
        int i;

        // Points each entry at the next cluster; for [7,9] this gives FAT[7]=9 and
        // FAT[9]=0xFFFFFFFF. With a single cluster the loop is skipped, i stays 0, and that
        // cluster gets the end marker.
        for (i = 0; i <= clusters.Length - 2; i++)
        {
            hio.Stream.Position = global_offset + (Convert.ToInt64(clusters[i]) * Convert.ToInt64(fsinfo.fatmult)) + fsinfo.fatstart;
            hw.Write(clusters[i + 1]);
        }
        hio.Stream.Position = global_offset + (Convert.ToInt64(clusters[i]) * Convert.ToInt64(fsinfo.fatmult)) + fsinfo.fatstart;
        hw.Write(0xFFFFFFFF);
    }
    //Setup finder for open directory entrys
    public static long find_open_dirent()
    {
        int max;
        // Checks cluster_size/64 slots, which is 256 for 0x4000 clusters and fewer for smaller
        // ones. Returns pwd + i*64, relative to global_offset as write_dirent expects, or -1 when
        // none is free.
        max = Convert.ToInt32(fsinfo.cluster_size / 64);
        for (int i = 0; i < max; i++)
        {
            if (dirents[i].open)
            {
                return fsinfo.pwd + (i * 64);
            }
        }
        return -1;
    }
    public static void write_dirent(dirent input, long offset)
    {
        // The offset is relative to global_offset.
        set_cio(global_offset + offset);
        cw.Write(input.namelen);
        cw.Write(input.flags);
        set_cio(global_offset + offset + 1);
        cw.Write(input.name);
        // Rewriting flags at +1 replaces whatever the name write left in that byte.
        set_cio(global_offset + offset + 1);
        cw.Write(input.flags);
        // Fixed +44, matching load_dirent's layout.
        set_cio(global_offset + offset + 44);
        cw.Write(input.fstart);
        cw.Write(input.fsize);
        cw.Write(input.cdate);
        cw.Write(input.ctime);
        cw.Write(input.adate);
        cw.Write(input.atime);
        cw.Write(input.udate);
        cw.Write(input.utime);
    }
    public static void unlink_fat(uint startc)
    {
        // Zeroes every entry in the chain, the terminator included, so find_open_fat can reuse
        // those clusters. The cluster data itself is untouched.
        Console.WriteLine("Unlinking");
        uint current = startc;
        bool endit = false;
        uint next;
        uint zero = 0;
        do
        {
            hio.Stream.Position = global_offset + (Convert.ToInt64(current) * Convert.ToInt64(fsinfo.fatmult)) + fsinfo.fatstart;
            next = hr.ReadUInt32();
            // Rewinds the 4 bytes just read so the write replaces that same entry.
            hio.Stream.Position = global_offset + (Convert.ToInt64(current) * Convert.ToInt64(fsinfo.fatmult)) + fsinfo.fatstart;
            if (!((next) == 0xFFFFFFFF))
            {
                //Next is not empty
                current = next;
                hw.Write(zero);
            }
            else
            {
                //Current is the last block
                hw.Write(zero);
                endit = true;
            }
        } while (!(endit));

    }
    //Setup deletefile file
    public static void deletefile(int index)
    {
        // A folder is deleted recursively. A file's chain is freed and its namelen byte set to
        // 0xE5, so it reloads as open.
        index = dirmaps[index].direntnumber;
        if ((dirents[index].flags & 0x10) == 0x10)
        {
            recurisive_delete(index);
        }
        else
        {
            unlink_fat(dirents[index].fstart);
            set_cio(global_offset + dirents[index].offset);
            cw.Write((byte)0xE5);
            load_dirents();
        }
    }
    //Setup do it how it wants to deletefile file
    public static error deletefile_raw(int index)
    {
        error ret;
        // Refuses open slots and returns -1; otherwise frees the chain and marks the slot 0xE5.
        if (!((dirents[index].open)))
        {
            unlink_fat(dirents[index].fstart);
            set_cio(global_offset + dirents[index].offset);
            cw.Write((byte)0xE5);
            load_dirents();
            ret.funct = "deletefile_raw";
            ret.ret = 0;
            ret.errorstring = "";
            return ret;
        }
        else
        {
            ret.funct = "deletefile_raw";
            ret.ret = -1;
            ret.errorstring = "Tried to delete a non-existant file";
            return ret;
        }
    }
    //Setup newfolder
    public static void newfolder(long offset, string name)
    {
        Console.WriteLine("New folder at " + Convert.ToString(offset));
        // Takes the first free cluster from 5 and ends its chain at once. It then fills 0x4000
        // bytes with 0xFF, so all 256 slots of the new directory read namelen 0xFF and are open.
        // Finally it writes the entry at offset.
        uint newc = find_open_fat(5);
        dirent ndirent = dirents[0];
        ndirent.adate = 0;
        ndirent.atime = 0;
        ndirent.cdate = 0;
        ndirent.ctime = 0;
        ndirent.flags = 0x10;
        ndirent.fsize = 0;
        ndirent.fstart = newc;
        ndirent.name = name;
        ndirent.namelen = Convert.ToByte(name.Length);
        ndirent.udate = 0;
        ndirent.utime = 0;
        //Setup the FAT entry for the new directory, we only need to use one cluster due to the small size
        hio.Stream.Position = fat_jump(newc);
        hw.Write(0xFFFFFFFF);
        //Setup the payload for the new folder, 16kb of 0xFF to clear the dirent
        byte[] payload = new byte[0x4000];
        for (int i = 0; i < 0x4000; i++)
        {
            payload[i] = 0xFF;
        }
        set_cio(offet_jump(newc));
        cw.Write(payload);
        //Deal with the main dirent stuff
        write_dirent(ndirent, offset);
        load_dirents();
    }
    //FAT and Cluster to Address helpers
    public static long fat_jump(uint cluster)
    {
        // Cluster 5 gives global_offset + 0x1014.
        return global_offset + (Convert.ToInt64(cluster) * Convert.ToInt64(fsinfo.fatmult)) + Convert.ToInt64(fsinfo.fatstart);
    }
    public static long offet_jump(uint cluster)
    {
        // With global_offset 0, 0x4000 clusters and calcadd 0x1000, cluster 3 gives 0x9000.
        return global_offset + (Convert.ToInt64(cluster - 1) * Convert.ToInt64(fsinfo.cluster_size)) + fsinfo.calcadd;
    }
    //Setup find_by_name
    public static int find_by_name(string name)
    {
        // Returns the first exact, case-sensitive match among all 256 slots, free ones included,
        // or -1.
        for (int i = 0; i < 256; i++)
        {
            if (dirents[i].name == name)
            {
                return i;
            }
        }
        return -1;
    }
    //Setup recursive delete
    public static void recurisive_delete(int raw_index)//Index straight from dirent
    {
        // Depth-first: enters the folder, deletes used files and recurses into used subfolders.
        // cd_dot_dot then reloads the parent, where raw_index is valid again, and the folder's own
        // entry is freed. Each nested call returns through its own cd_dot_dot, so i keeps indexing
        // this level.
        load_dirents();
        Console.WriteLine("Entering Folder");
        cd_raw(raw_index);
        for (int i = 0; i < 256; i++)
        {
            // The single & evaluates both tests.
            if (((dirents[i].flags & 0x10) == 0x10) & !((dirents[i].open)))
            {
                //We found a folder
                load_dirents();
                recurisive_delete(i);
            }
            else
            {
                if (!((dirents[i].open)))
                {
                    Console.WriteLine("Deleting File");
                    deletefile_raw(i);
                }
            }
        }
        cd_dot_dot();
        Console.WriteLine("Deleting Folder");
        deletefile_raw(raw_index);
    }
    //Setup recursive extract
    public static void recurisive_extract(string ouput_path, int raw_index)
    {
        // Creates the output folder, enters the image folder, copies used entries into it, then
        // returns to the parent listing.
        Directory.CreateDirectory(ouput_path);
        cd_raw(raw_index);
        for (int i = 0; i < 256; i++)
        {
            if ((dirents[i].flags & 0x10) == 0x10)
            {

                //We found a folder
                if (!((dirents[i].namelen == 0xFF) | (dirents[i].namelen == 0xE5) | (dirents[i].namelen == 0x00)))
                {
                    // A child path is used only when it resolves under ouput_path; a name such as
                    // ".." resolving outside is skipped.
                    if (stays_inside(ouput_path, ouput_path + "/" + dirents[i].name))
                    {
                        recurisive_extract(ouput_path + "/" + dirents[i].name, i);
                    }
                }
            }
            else
            {
                if (!((dirents[i].namelen == 0xFF) | (dirents[i].namelen == 0xE5) | (dirents[i].namelen == 0x00)))
                {
                    //We found a file
                    if (stays_inside(ouput_path, ouput_path + "/" + dirents[i].name))
                    {
                        raw_extract(i, ouput_path + "/" + dirents[i].name);
                    }
                }
            }

        }
        cd_dot_dot();
        load_dirents();

    }
    /// <summary>
    /// A separator is appended to the root, so base "/x/out" rejects "/x/out2/a" because it does
    /// not start with "/x/out/". The comparison ignores case.
    /// </summary>
    private static bool stays_inside(string baseDir, string target)
    {
        string full = Path.GetFullPath(target);
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }
    //Setup recursive inject
    public static int recurisive_inject(string path)
    {
        int err;
        // Enters the folder that inject or this method just created, found by its host name in the
        // current listing.
        err = cd_raw(find_by_name(Path.GetFileName(path))).ret;
        if (err == 0) //we chdir'ed successfully
        {
            string[] entries;
            entries = Directory.GetFileSystemEntries(path);
            bool[] isdir = new bool[entries.Length];
            // Directory status is taken for all entries before any injection begins.
            for (int b = 0; b < entries.Length; b++)
            {
                isdir[b] = Directory.Exists(entries[b]);
            }
            for (int i = 0; i < entries.Length; i++)
            {
                if (isdir[i]) //File or Folder
                {
                    // Each host subfolder gets a new folder at the next open slot before its
                    // contents are injected.
                    long open = find_open_dirent();
                    newfolder(open, Path.GetFileName(entries[i]));
                    recurisive_inject(entries[i]);

                }
                else
                {
                    inject(entries[i], false);
                }
            }
            cd_dot_dot();
            return 0;
        }
        else
        {

            return -1;
        }
    }


    /// <summary>
    /// Returns the text after the last "/", or the whole string when there is none, since index -1
    /// gives Substring(0). "a/b/c" gives "c".
    /// </summary>
    public static string find_end_name(string path)
    {

        int i;
        int index = -1;
        for (i = 0; i < path.Length; i++)
        {
            if (path.Substring(i, 1) == "/")
            {
                index = i;
            }
        }
        return path.Substring(index + 1);

    }
    public static string clip_path(string path)
    {
        // Returns its input unchanged.
        return path;
    }
    public static void mv(int index, string name)
    {
        // Renames in place; the other fields are rewritten with the values just loaded.
        index = dirmaps[index].direntnumber;
        dirent t = dirents[index];
        t.name = name;
        t.namelen = Convert.ToByte(name.Length);
        write_dirent(t, t.offset);
        load_dirents();
    }
    public static string search_for_device()
    {
        // Probes these paths in order and returns the first whose bytes at the fixed offset below
        // read "XTAF"; otherwise returns "none".
        string[] paths = new string[20];
        paths[0] = "/dev/sda";
        paths[1] = "/dev/sdb";
        paths[2] = "/dev/sdc";
        paths[3] = "/dev/sdd";
        paths[4] = "/dev/sde";
        paths[5] = "/dev/sdf";
        paths[6] = "/dev/sdg";
        paths[7] = "/dev/sdh";
        paths[8] = "/dev/sdi";
        paths[9] = "/dev/sdj";
        paths[10] = "/dev/disk0";
        paths[11] = "/dev/disk1";
        paths[12] = "/dev/disk2";
        paths[13] = "/dev/disk3";
        paths[14] = "/dev/disk4";
        paths[15] = "/dev/disk5";
        paths[16] = "/dev/disk6";
        paths[17] = "/dev/disk7";
        paths[18] = "/dev/disk8";
        paths[19] = "/dev/disk9";
        for (int i =0; i < 20; i++)
        {
            FileInfo f = new FileInfo(paths[i]);
            if (f.Exists)
            {
                FileStream fs = null;
                try
                {
                    try
                    {
                        fs = new FileStream(paths[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch
                    {
                        // Skips to the next path; finally still runs with fs null.
                        continue;
                    }
                    BinaryReader br = new BinaryReader(fs);
                    //XTAF magic should be present at 0x130eb0000 in the stream, we can quickly move there and check
                    fs.Seek(5115674624, SeekOrigin.Begin);
                    string magic = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)); //Lazy string read
                    if (magic == "XTAF")
                    {
                        // Returning inside try still runs finally, which closes fs.
                        return paths[i];
                    }
                    br.Close();
                    fs.Close();
                }
                catch
                {

                }
                finally
                {
                    // Runs on every path, including the return on a match and exceptions swallowed
                    // by the empty catch.
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }

            }
        }
        return "none";
    }

    /// <summary>
    /// Walks the data files, subtracting each length until the offset fits. With two 0x1000-byte
    /// files, 0x1800 selects nios[1] at position 0x800. Use cr or cw right after this call, since
    /// later calls move the shared position.
    /// </summary>
    public static void set_cio(long offset)
    {

        int i = 0;
        do
        {
            if (offset >= nios[i].Stream.Length)
            {
                i++;
                offset -= nios[i - 1].Stream.Length;
            }
        } while (!(offset < nios[i].Stream.Length));
        cio = nios[i];
        cr = nrs[i];
        cw = nws[i];
        cio.Stream.Position = offset;
        
    }
    //Setup directory traversing stuff :3
    public static long[] dotdottable = new long[100];
    public static int dotdotcount = 0;
    /// <summary>
    /// Current data stream and its reader and writer, chosen by set_cio.
    /// </summary>
    public static EndianIO cio;
    public static EndianReader cr;
    public static EndianWriter cw;
}
