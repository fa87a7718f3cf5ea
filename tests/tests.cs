/*
 * Each test gets a fresh temporary folder holding a blank drive, an input folder of generated
 * files and an output folder. The constructor builds the drive and opens it through class1, whose
 * state is static and so is reset on each open. Tests fill the drive with inject and newfolder,
 * look entries up either by listing number through map or by slot through find_by_name, and
 * compare extracted bytes and FAT entries with known values. Dispose closes the drive and removes
 * the whole folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

//Each test opens a blank drive folder, fills it through class1 and reads it back as a caller does
public class tests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random folder and
    /// drive.
    /// </summary>
    string tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    string drive, input, output;

    public tests()
    {
        drive = tmp + "/drive";
        input = tmp + "/in";
        output = tmp + "/out";
        Directory.CreateDirectory(input);
        Directory.CreateDirectory(output);
        // One data file of 32 clusters; in these tests the first cluster handed out is 5, and
        // later ones follow in order.
        make_drive(drive, 1, 32);
        open(drive);
    }

    public void Dispose()
    {
        class1.destroy_io();
        Directory.Delete(tmp, true);
    }

    //Setup a blank drive: header, FAT with the root's cluster 1 taken, data files of 0xFF
    static void make_drive(string dir, int data_files, int clusters_per_file)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(dir + "/Data0000", new byte[0]);
        // The FAT area starts at 0x1000 with one 4-byte entry per cluster plus one, so 1 file of
        // 32 clusters gives 0x1000 + 33 * 4 = 0x1084 bytes.
        byte[] head = new byte[0x1000 + (data_files * clusters_per_file + 1) * 4];
        // These header fields are what open_reads_header reads back: the identifier, volume id
        // 0x12345678, then the two big-endian words behind cluster_size and nfat.
        byte[] fields = { 0x58, 0x54, 0x41, 0x46, 0x12, 0x34, 0x56, 0x78, 0, 0, 0, 0x20, 0, 0, 0, 1 };
        Array.Copy(fields, head, fields.Length);
        // Bytes 0x1004 to 0x1007 are FAT entry 1, set to all ones so the root's cluster counts as
        // taken.
        for (int i = 0x1004; i < 0x1008; i++)
        {
            head[i] = 0xFF;
        }
        File.WriteAllBytes(dir + "/Data0001", head);
        byte[] data = new byte[clusters_per_file * 0x4000];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = 0xFF;
        }
        for (int f = 0; f < data_files; f++)
        {
            // Data files are numbered from Data0002, padded to four digits, so the tenth one is
            // Data0011.
            File.WriteAllBytes(dir + "/Data" + Convert.ToString(f + 2).PadLeft(4, '0'), data);
        }
    }

    static void open(string dir)
    {
        class1.progress = new ProgressBar();
        // dotdotcount is a static field on class1, so it would otherwise keep its value from an
        // earlier test's cd calls.
        class1.dotdotcount = 0;
        class1.initialize_io(dir);
        class1.ReadHeader();
        class1.load_dirents();
    }

    //Fill dirmaps from the listing as a caller does, and give the map index of name
    static int map(string name)
    {
        // The dirmaps index is the count of used slots before the match, the same number Main
        // prints; a name found in several slots gives the last one, and an absent name gives -1.
        int found = -1;
        int count = 0;
        for (int i = 0; i < 256; i++)
        {
            if (!class1.dirents[i].open)
            {
                class1.dirmaps[count].direntnumber = i;
                if (class1.dirents[i].name == name)
                {
                    found = count;
                }
                count++;
            }
        }
        return found;
    }

    string make_file(string path, int length)
    {
        byte[] b = new byte[length];
        for (int i = 0; i < length; i++)
        {
            // The pattern varies with position, so a shifted copy fails the byte comparison; byte
            // 1 is 7, which the padding test checks.
            b[i] = (byte)(i * 7 % 251);
        }
        File.WriteAllBytes(input + "/" + path, b);
        return input + "/" + path;
    }

    //A folder "f" holding "a.bin" and "sub/b.bin"
    string make_tree()
    {
        Directory.CreateDirectory(input + "/f/sub");
        // a.bin needs three 0x4000 clusters (two full plus 5 bytes) and b.bin one, so with a
        // cluster each for f and sub the tree takes six clusters.
        make_file("f/a.bin", 0x4000 * 2 + 5);
        make_file("f/sub/b.bin", 300);
        return input + "/f";
    }

    [Fact]
    public void open_reads_header()
    {
        Assert.Equal("XTAF", class1.fsheader.ident);
        Assert.Equal(0x12345678u, class1.fsheader.volid);
        Assert.Equal(1u, class1.fsheader.nfat);
        Assert.Equal(0x4000u, class1.fsinfo.cluster_size);
        Assert.Equal(0, class1.fsinfo.calcadd);
        Assert.Equal(0, class1.fsinfo.pwd);
    }

    [Fact]
    public void data_files_past_nine_are_opened()
    {
        class1.destroy_io();
        make_drive(tmp + "/split", 10, 1);
        open(tmp + "/split");
        // 5 * 0x4000 + 100 bytes need six clusters; the chain from 5 ends at cluster 10, the last
        // of the 11 FAT entries this drive has.
        string f = make_file("big.bin", 0x4000 * 5 + 100);
        Assert.Equal(0, class1.inject(f, false));
        Assert.Equal(10u, class1.fat_chain_build(5)[5]);
        class1.extract(map("big.bin"), output + "/big.bin");
        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(output + "/big.bin"));
    }

    [Fact]
    public void list_reads_entries()
    {
        // The folder takes slot 0 and cluster 5, so the file after it gets slot 1 and cluster 6.
        class1.newfolder(class1.find_open_dirent(), "dir");
        class1.inject(make_file("x.bin", 10), false);
        // Reloaded so the checks below see the entries as read from the drive.
        class1.load_dirents();
        Assert.Equal("dir", class1.dirents[0].name);
        Assert.Equal(0x10, class1.dirents[0].flags);
        Assert.Equal(5u, class1.dirents[0].fstart);
        Assert.Equal("x.bin", class1.dirents[1].name);
        Assert.Equal(10u, class1.dirents[1].fsize);
        Assert.Equal(6u, class1.dirents[1].fstart);
        Assert.False(class1.dirents[1].open);
        Assert.True(class1.dirents[2].open);
        // Entries are 0x40 bytes apart, so the entry at offset 0x40 is slot 1.
        Assert.Equal(0x40, class1.load_dirent(0x40).offset);
    }

    [Fact]
    public void cd_moves_between_folders()
    {
        class1.inject(make_tree(), false);
        // cd takes a listing number from map, while cd_raw below takes the slot from find_by_name.
        Assert.Equal(0, class1.cd(map("f")).ret);
        Assert.True(class1.find_by_name("a.bin") >= 0);
        class1.cd_raw(class1.find_by_name("sub"));
        Assert.True(class1.find_by_name("b.bin") >= 0);
        // Two steps up, from sub to f and then to the root, where pwd is 0 again.
        class1.cd_dot_dot();
        Assert.Equal(0, class1.cd_dot_dot().ret);
        Assert.Equal(0, class1.fsinfo.pwd);
        Assert.True(class1.find_by_name("f") >= 0);
    }

    [Fact]
    public void extract_gives_the_file_back()
    {
        string f = make_file("x.bin", 0x4000 * 2 + 100);
        class1.inject(f, false);
        class1.extract(map("x.bin"), output + "/x.bin");
        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(output + "/x.bin"));
        // A full extract leaves the progress bar at its maximum.
        Assert.Equal(class1.progress.Maximum, class1.progress.Value);
        // raw_extract takes a slot, not a listing number, and must give the same bytes.
        class1.raw_extract(class1.find_by_name("x.bin"), output + "/raw.bin");
        Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(output + "/raw.bin"));
    }

    [Fact]
    public void extract_gives_the_folder_back()
    {
        class1.inject(make_tree(), false);
        class1.extract(map("f"), output + "/f");
        Assert.Equal(File.ReadAllBytes(input + "/f/a.bin"), File.ReadAllBytes(output + "/f/a.bin"));
        Assert.Equal(File.ReadAllBytes(input + "/f/sub/b.bin"), File.ReadAllBytes(output + "/f/sub/b.bin"));
        // Extracting a folder leaves the working directory at the root where it started.
        Assert.Equal(0, class1.fsinfo.pwd);
    }

    [Fact]
    public void inject_file_takes_free_clusters_and_slot()
    {
        class1.inject(make_file("x.bin", 0x4000 + 1), false);
        int i = class1.find_by_name("x.bin");
        // One byte past a whole cluster needs a second cluster, so the chain is 5 then 6.
        Assert.Equal(new uint[] { 5, 6 }, class1.fat_chain_build(class1.dirents[i].fstart));
        //A directory with no free slot refuses
        class1.dirent full = class1.dirents[i];
        // 256 entries of 0x40 bytes fill the 0x4000-byte directory cluster, leaving no open slot.
        for (int n = 0; n < 256; n++)
        {
            class1.write_dirent(full, n * 0x40);
        }
        class1.load_dirents();
        Assert.Equal(-1, class1.inject(make_file("y.bin", 10), false));
    }

    [Fact]
    public void inject_folder_makes_its_tree()
    {
        class1.inject(make_tree(), false);
        int f = class1.find_by_name("f");
        Assert.Equal(0x10, class1.dirents[f].flags);
        class1.cd_raw(f);
        Assert.Equal(0x4000u * 2 + 5, class1.dirents[class1.find_by_name("a.bin")].fsize);
        class1.cd_raw(class1.find_by_name("sub"));
        Assert.Equal(300u, class1.dirents[class1.find_by_name("b.bin")].fsize);
    }

    [Fact]
    public void newfolder_makes_an_empty_folder()
    {
        class1.newfolder(class1.find_open_dirent(), "new");
        int i = class1.find_by_name("new");
        // An empty folder still owns one cluster, and that cluster's FAT entry ends the chain at
        // once.
        Assert.Equal(0xFFFFFFFFu, class1.readfat(class1.dirents[i].fstart));
        Assert.Equal(0x10, class1.dirents[i].flags);
        class1.cd_raw(i);
        // Slot 0 inside it is open, so the folder holds no entries.
        Assert.True(class1.dirents[0].open);
    }

    [Fact]
    public void mv_renames()
    {
        class1.inject(make_file("x.bin", 10), false);
        class1.mv(map("x.bin"), "renamed.bin");
        Assert.Equal(-1, class1.find_by_name("x.bin"));
        Assert.Equal(10u, class1.dirents[class1.find_by_name("renamed.bin")].fsize);
    }

    [Fact]
    public void deletefile_frees_file_and_folder()
    {
        class1.inject(make_file("x.bin", 0x4000 + 1), false);
        class1.inject(make_tree(), false);
        // x.bin is in slot 0 and the tree's f in slot 1; deleting frees the slot and writes 0 to
        // each cluster of the chain.
        class1.deletefile(map("x.bin"));
        Assert.True(class1.dirents[0].open);
        Assert.Equal(0u, class1.readfat(5));
        Assert.Equal(0u, class1.readfat(6));
        class1.deletefile(map("f"));
        Assert.True(class1.dirents[1].open);
        // Clusters 7 to 12 are the six of f's tree, so deleting a folder also frees everything
        // under it.
        for (uint c = 7; c <= 12; c++)
        {
            Assert.Equal(0u, class1.readfat(c));
        }
        class1.inject(make_file("y.bin", 10), false);
        // y.bin reuses the freed slot 0; deletefile_raw takes a slot and returns an error record
        // naming itself.
        Assert.Equal("deletefile_raw", class1.deletefile_raw(class1.find_by_name("y.bin")).funct);
        Assert.True(class1.dirents[0].open);
    }

    [Fact]
    public void find_by_name_finds()
    {
        class1.inject(make_file("x.bin", 10), false);
        Assert.Equal(0, class1.find_by_name("x.bin"));
        Assert.Equal(-1, class1.find_by_name("y.bin"));
    }

    [Fact]
    public void padthefile_pads_to_clusters()
    {
        string f = make_file("x.bin", 100);
        class1.padthefile(f);
        byte[] b = File.ReadAllBytes(f);
        // 100 bytes round up to one whole 0x4000 cluster; the data is kept and the rest is zero.
        Assert.Equal(0x4000, b.Length);
        Assert.Equal(7, b[1]);
        Assert.Equal(0, b[100]);
    }

    [Fact]
    public void path_helpers()
    {
        Assert.Equal("c.bin", class1.find_end_name("a/b/c.bin"));
        Assert.Equal("a.bin", class1.find_end_name("a.bin"));
        Assert.Equal("a/b", class1.clip_path("a/b"));
    }

    [Fact]
    public void destroy_io_closes_the_drive()
    {
        class1.destroy_io();
        // After destroy_io, both the header file's stream and the first stream in nios must be
        // closed.
        Assert.False(class1.hio.Stream.CanRead);
        Assert.False(class1.nios[0].Stream.CanRead);
    }

    [Fact]
    public void readfat_follows_the_chain()
    {
        class1.inject(make_file("x.bin", 0x4000 + 1), false);
        Assert.Equal(6u, class1.readfat(5));
        // The last cluster of a chain reads 0xFFFFFFFF.
        Assert.Equal(0xFFFFFFFFu, class1.readfat(6));
    }

    [Fact]
    public void error_paths()
    {
        class1.inject(make_file("x.bin", 10), false);
        class1.error e = class1.cd(map("x.bin"));
        Assert.Equal("Not a directory", e.errorstring);
        Assert.Equal(-1, e.ret);
        e = class1.cd_dot_dot();
        Assert.Equal("Dont try to cd.. from the root directory", e.errorstring);
        // Slot 5 is open here, since only x.bin in slot 0 exists.
        e = class1.deletefile_raw(5);
        Assert.Equal("Tried to delete a non-existant file", e.errorstring);
        Assert.Equal("deletefile_raw", e.funct);
        //A name that would leave the output folder is skipped
        class1.inject(make_tree(), false);
        class1.cd(map("f"));
        // The rename puts a parent-folder step into a.bin's name; extracting f must not write
        // outside output/f, yet must still write the rest of the tree.
        class1.mv(map("a.bin"), "../escaped.bin");
        class1.cd_dot_dot();
        class1.extract(map("f"), output + "/f");
        Assert.False(File.Exists(output + "/escaped.bin"));
        Assert.True(File.Exists(output + "/f/sub/b.bin"));
    }
}
