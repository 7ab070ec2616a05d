/*
 * Checks a package file's SHA-256 digest and unpacks a ZIP archive into an empty staging
 * directory. Extraction rejects archives that exceed entry or size limits, contain link entries,
 * or would write outside that directory. ZipExtractionPolicy supplies the limits, which default to
 * 5000 entries and 2 GiB expanded. Verification and extraction are separate calls, so the caller
 * decides their order.
 */
using System.IO.Compression;
using System.Security.Cryptography;
namespace VELVEVIO.Shared.Updates;

public sealed record ZipExtractionPolicy(int MaximumEntries=5000,long MaximumExpandedBytes=2147483648)
{
 public ZipExtractionPolicy Validate()
 {
  if(MaximumEntries is < 1 or > 100000) throw new ArgumentOutOfRangeException(nameof(MaximumEntries));
  if(MaximumExpandedBytes<1) throw new ArgumentOutOfRangeException(nameof(MaximumExpandedBytes));
  return this;
 }
}

public static class VerifiedZipPackage
{
 public static async Task VerifySha256Async(string path,string expectedSha256,CancellationToken token=default)
 {
  // The expected digest is format-checked before the file is read. Letter case is ignored in the
  // comparison below.
  if(expectedSha256.Length!=64||expectedSha256.Any(c=>!Uri.IsHexDigit(c))) throw new ArgumentException("SHA-256 must be 64 hexadecimal characters.",nameof(expectedSha256));
  using var stream=File.OpenRead(path);
  var actual=Convert.ToHexString(await SHA256.HashDataAsync(stream,token));
  if(!string.Equals(actual,expectedSha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package SHA-256 mismatch. actual="+actual);
 }

 public static void ExtractValidated(string archivePath,string destinationRoot,ZipExtractionPolicy? policy=null)
 {
  policy=(policy??new()).Validate();
  // Requiring an empty directory means overwrite:false below can only collide on duplicate entry
  // names within the archive, and those throw.
  if(Directory.Exists(destinationRoot)&&Directory.EnumerateFileSystemEntries(destinationRoot).Any()) throw new IOException("Destination staging directory must be empty.");
  Directory.CreateDirectory(destinationRoot);
  // The trailing separator stops a sibling such as "stage2" from passing the prefix check for
  // "stage".
  var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot))+Path.DirectorySeparatorChar;
  using var archive=System.IO.Compression.ZipFile.OpenRead(archivePath);
  if(archive.Entries.Count>policy.MaximumEntries) throw new InvalidDataException("ZIP entry count exceeds the configured limit.");
  long expanded=0;
  foreach(var entry in archive.Entries)
  {
   // Sizes come from entry headers and are summed as each entry is reached. The checked block
   // turns a total past long.MaxValue into an OverflowException.
   checked{expanded+=entry.Length;}
   if(expanded>policy.MaximumExpandedBytes)throw new InvalidDataException("ZIP expanded size exceeds the configured limit.");
   if(IsLink(entry)) throw new InvalidDataException("ZIP link entry is not allowed: "+entry.FullName);
   var relative=entry.FullName.Replace('/',Path.DirectorySeparatorChar);
   // Dot segments are rejected outright, ahead of the full-path containment check that follows.
   if(Path.IsPathRooted(relative)||relative.Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries).Any(part=>part==".."||part=="."))
    throw new InvalidDataException("ZIP path traversal is not allowed: "+entry.FullName);
   var target=Path.GetFullPath(Path.Combine(destinationRoot,relative));
   if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP entry escapes the staging directory: "+entry.FullName);
   // Names ending in a slash are directory entries. Any other entry is a file, and its parent
   // folders are created first.
   if(entry.FullName.EndsWith('/')||entry.FullName.EndsWith('\\')) Directory.CreateDirectory(target);
   else
   {
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    entry.ExtractToFile(target,overwrite:false);
   }
  }
 }

 /// <summary>
 /// For archives made on Unix, the upper 16 bits of ExternalAttributes hold the file mode, and type
 /// 0xA000 marks a symbolic link.
 /// </summary>
 private static bool IsLink(System.IO.Compression.ZipArchiveEntry entry)
  => ((entry.ExternalAttributes>>16)&0xF000)==0xA000;
}
