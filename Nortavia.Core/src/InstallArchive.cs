/*
 * Installs or updates the app from a zip archive: it extracts into a staging folder, checks the
 * layout, swaps folders by moving them, and moves things back if a swap step throws. UpdateInPlace
 * swaps runtime and nortavia.exe within one directory, while Apply swaps a whole NativeApp folder
 * under a root. Both depend on Extract to keep every entry inside the target.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Nortavia.Core;

public static class InstallArchive {
  public static void UpdateInPlace(Stream archive,string directory) {
    directory=Path.GetFullPath(directory);
    if (!Directory.Exists(directory)) throw new InvalidDataException("UPDATE_DIRECTORY_MISSING");
    // A fresh GUID keeps the staging and backup folder names unique for each run.
    string transaction=Guid.NewGuid().ToString("N");string staged=Path.Combine(directory,".nortavia-update-"+transaction);
    string previous=Path.Combine(directory,".nortavia-previous-"+transaction);
    var installed=new List<string>();var replaced=new List<string>();
    string[] names=["runtime","nortavia.exe","Nortavia.Native.exe"];
    try {
      Extract(archive,staged);
      // The package must hold exactly nortavia.exe and a runtime folder containing nortavia.dll, and
      // nothing else.
      if (!File.Exists(Path.Combine(staged,"nortavia.exe")) || !File.Exists(Path.Combine(staged,"runtime","nortavia.dll")) || Directory.GetFileSystemEntries(staged).Length!=2)
        throw new InvalidDataException("UPDATE_PACKAGE_LAYOUT");
      foreach (string name in names) {
        string current=Path.Combine(directory,name);
        // Any existing target that is a reparse point, such as a symbolic link, stops the update
        // before anything is moved.
        if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("UPDATE_ENTRY_LINK");
      }
      Directory.CreateDirectory(previous);File.SetAttributes(previous,File.GetAttributes(previous)|FileAttributes.Hidden);
      try {
        foreach (string name in names) {
          string current=Path.Combine(directory,name);
          // Nortavia.Native.exe is moved aside as well but is never reinstalled from the package.
          if (File.Exists(current) || Directory.Exists(current)) {Move(current,Path.Combine(previous,name));replaced.Add(name);}
        }
        foreach (string name in new[]{"runtime","nortavia.exe"}) {Move(Path.Combine(staged,name),Path.Combine(directory,name));installed.Add(name);}
      } catch {
        // Rollback undoes the moves in reverse order: first the new entries go back to staging,
        // then the old ones go back into place.
        foreach (string name in installed.AsEnumerable().Reverse()) Move(Path.Combine(directory,name),Path.Combine(staged,name));
        foreach (string name in replaced.AsEnumerable().Reverse()) Move(Path.Combine(previous,name),Path.Combine(directory,name));
        throw;
      }
    } finally {
      if (Directory.Exists(staged)) Directory.Delete(staged,true);
      // After a successful run, previous still holds the replaced files and is kept; it is removed
      // only when empty.
      if (Directory.Exists(previous) && Directory.GetFileSystemEntries(previous).Length==0) Directory.Delete(previous);
    }
  }
  public static void Apply(Stream archive,string root) {
    root=Path.GetFullPath(root);Directory.CreateDirectory(root);
    string current=Path.Combine(root,"NativeApp"),stage=Path.Combine(root,"NativeApp-stage-"+Guid.NewGuid().ToString("N")),archived=Path.Combine(root,"NativeApp-previous");
    bool moved=false;
    try {
      Extract(archive,stage);if (!File.Exists(Path.Combine(stage,"nortavia.exe"))) throw new InvalidDataException("INSTALL_EXECUTABLE");
      // An older NativeApp-previous is renamed aside with a GUID suffix rather than deleted.
      if (Directory.Exists(archived)) Directory.Move(archived,archived+"-"+Guid.NewGuid().ToString("N"));
      if (Directory.Exists(current)) {Directory.Move(current,archived);moved=true;}
      try {Directory.Move(stage,current);}catch{if(moved)Directory.Move(archived,current);throw;}
    } finally {if (Directory.Exists(stage) && Path.GetFullPath(stage).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) Directory.Delete(stage,true);}
  }
  public static void Extract(Stream archive,string directory) {
    Directory.CreateDirectory(directory);string prefix=Path.GetFullPath(directory)+Path.DirectorySeparatorChar;
    using var zip=new ZipArchive(archive,ZipArchiveMode.Read,true);long total=0;if (zip.Entries.Count>4096) throw new InvalidDataException("INSTALL_FILE_COUNT");
    foreach (ZipArchiveEntry entry in zip.Entries) {
      // Rejects names containing a colon or a backslash, and entries whose Unix mode bits mark a
      // symbolic link.
      if (entry.FullName.Contains(':')||entry.FullName.Contains('\\')||((entry.ExternalAttributes>>16)&0xF000)==0xA000) throw new InvalidDataException("INSTALL_ENTRY");
      string output=Path.GetFullPath(Path.Combine(directory,entry.FullName));
      // The trailing separator in prefix stops a sibling such as dir-x from passing the check.
      // Each entry's declared size is capped at 256 MiB and the running total at 1 GiB.
      if (!output.StartsWith(prefix,StringComparison.OrdinalIgnoreCase) || entry.Length>256L*1024*1024 || (total+=entry.Length)>1024L*1024*1024) throw new InvalidDataException("INSTALL_PATH");
      if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(output);else {
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        using Stream input=entry.Open();using var file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        input.CopyTo(file);file.Flush(true);
      }
    }
  }

  internal static void Move(string from,string to) {
    if (Directory.Exists(from)) Directory.Move(from,to);
    else File.Move(from,to);
  }
}
