using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvdeNia.Contracts;

namespace EvdeNia.Setup;

/// <summary>Gói EvdeNia – nguồn bản phát hành. Kho phát hành là một chỗ:
/// thư mục trên đĩa hoặc máy chủ HTTP(S) – cùng hợp đồng và cùng chữ ký Ed25519.</summary>
internal static class Packages
{
    /// <summary>Kho trong máy hay kho qua mạng.</summary>
    private static bool IsLocal(string url) => !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Đường (tương đối, tách bằng "/") trong kho thành "tệp" hay URL tuyệt đối.</summary>
    private static string Resolve(string feed, string path)
    {
        if (path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return path;  // bản mirror dùng địa chỉ tuyệt đối
        // Ký không bao phủ tên kho: đường phải nằm TRONG kho – không "..", không gốc riêng
        if (path.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(path)) throw new SetupException($"Đường trong kho không hợp lệ: {path}.");
        // A local feed joins the path with Windows separators, while a remote feed joins with
        // exactly one "/" between the parts.
        return IsLocal(feed) ? Path.Combine(feed, path.Replace('/', '\\')) : $"{feed.TrimEnd('/')}/{path.TrimStart('/')}";
    }

    /// <summary>Nội dung một "tệp" (đĩa / HTTP).</summary>
    private static async Task<byte[]> ReadAsync(string url)
    {
        if (IsLocal(url)) return File.Exists(url) ? await File.ReadAllBytesAsync(url) : throw new SetupException($"Kho không có {Path.GetFileName(url)}.");
        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode) throw new SetupException($"Kho trả lỗi {(int)response.StatusCode} cho {new Uri(url).AbsolutePath}.");
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (HttpRequestException e) { throw new SetupException($"Không nối được kho phát hành ({new Uri(url).Host}): {e.Message}"); }
    }

    /// <summary>
    /// The 30-minute timeout applies to each whole request, including a large package download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Danh mục <c>feed.json</c> của kho: đọc + xác thực chữ ký Ed25519.</summary>
    public static async Task<ReleaseFeed> ReadFeedAsync(string feed)
    {
        // The signature covers the raw feed.json bytes and is checked before any JSON parsing, so
        // an unsigned catalog is never read.
        byte[] bytes = await ReadAsync(Resolve(feed, "feed.json")), signature = await ReadAsync(Resolve(feed, "feed.json.sig"));
        if (!ReleaseFeeds.Verify(ReleaseFeeds.HostKeys, bytes, Encoding.ASCII.GetString(signature)))
            throw new SetupException("Chữ ký danh mục của kho phát hành không hợp lệ – không cài từ kho này.");
        ReleaseFeed? catalog;
        try { catalog = JsonSerializer.Deserialize(bytes, SetupJson.Default.ReleaseFeed); }
        catch (JsonException) { catalog = null; }
        if (catalog is null) throw new SetupException("Danh mục của kho phát hành không đọc được.");
        // Any protocol above 1 means this installer is too old. It points the user to the setup
        // URL the feed names, or to LanreVel.exe in the feed.
        if (catalog.MinSetupProtocol > 1)
            throw new OutdatedSetupException(catalog.SetupUrl is { } url ? Resolve(feed, url) : Resolve(feed, "LanreVel.exe"));   // kho đã đổi hợp đồng
        return catalog;
    }

    /// <summary>Tải EvdeNia kênh ổn định (bản mới nhất danh mục), tên chuẩn + chữ ký đi kèm, ở thư mục tải xuống.
    /// Đã có đúng tệp (đủ cỡ + băm) thì không tải lại. Cỡ/băm sai một byte là từ chối.</summary>
    public static async Task<HostZip> DownloadHostAsync(string feed, ReleaseFeed catalog, string directory, Action<string> log)
    {
        FeedProduct product = catalog.Find("evdenia") ?? throw new SetupException("Kho phát hành không có EvdeNia.");
        FeedRelease release = product.LatestFor("stable") ?? throw new SetupException("Kho phát hành chưa có bản EvdeNia nào.");
        PackageDescriptor descriptor = Descriptor(release.Descriptor);
        // The catalog entry and the signed descriptor must agree on product, hash and size.
        // Otherwise a validly signed descriptor for a different file could be paired with this
        // release.
        if (descriptor.Product != product.Product || !string.Equals(descriptor.Sha256, release.Sha256, StringComparison.OrdinalIgnoreCase) || descriptor.Size != release.Size)
            throw new SetupException("Danh mục và tệp chữ ký của gói EvdeNia không khớp nhau.");
        if (!VerifyDescriptor(descriptor)) throw new SetupException("Chữ ký gói EvdeNia không hợp lệ với khóa nhà cung cấp – không cài.");
        Directory.CreateDirectory(directory);
        string zip = Path.Combine(directory, $"EvdeNia-{release.Version}.zip");
        // An existing file is reused only when both its length and its SHA-256 match the catalog.
        // The cheap length test runs first so a wrong-sized file is not hashed.
        if (!File.Exists(zip) || new FileInfo(zip).Length != release.Size || Sha256(zip) != release.Sha256.ToLowerInvariant())
        {
            log($"Tải EvdeNia {release.Version} ({release.Size / 1024.0 / 1024.0:0.0} MB)…");
            string url = Resolve(feed, release.Path), temporary = zip + ".part";
            try
            {
                await using (FileStream target = File.Create(temporary))
                    if (IsLocal(url)) await using (FileStream source = File.OpenRead(url)) await source.CopyToAsync(target);
                    else
                    {
                        using HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        if (!response.IsSuccessStatusCode) throw new SetupException($"Kho trả lỗi {(int)response.StatusCode} khi tải gói.");
                        await using Stream source = await response.Content.ReadAsStreamAsync();
                        byte[] buffer = new byte[65536];
                        long sofar = 0, lastLog = 0;
                        for (int read; (read = await source.ReadAsync(buffer)) > 0; )
                        {
                            await target.WriteAsync(buffer.AsMemory(0, read));
                            sofar += read;
                            // Progress is logged about every 10 MiB (10 << 20 = 10,485,760 bytes).
                            // Math.Max keeps a zero size from dividing by zero.
                            if (sofar - lastLog > 10 << 20) { lastLog = sofar; log($"  {sofar * 100 / Math.Max(1, release.Size)} %"); }
                        }
                    }
                // The size and hash are checked on the .part file before it replaces the final
                // name, so a cut or altered download never sits under the real package name.
                if (new FileInfo(temporary).Length != release.Size || Sha256(temporary) != release.Sha256.ToLowerInvariant())
                    throw new SetupException("Gói EvdeNia tải về hỏng (băm / kích thước khác danh mục) – thử lại.");
                File.Move(temporary, zip, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // Storing the descriptor next to the zip lets Local verify the same package offline later.
        // It is written even when the download was skipped.
        await File.WriteAllTextAsync(zip + ".release.json", release.Descriptor);
        return new HostZip(zip, release.Version, Signed: true);
    }

    /// <summary>Bản kèm sẵn trong thư mục bộ cài: <paramref name="package"/> (tên cụ thể) hoặc gói version cao nhất.</summary>
    public static HostZip Local(string? package, string setupDirectory)
    {
        // Packages are ordered by parsed version rather than by file name, so 1.10.0 ranks above
        // 1.9.0.
        string? zip = package ?? Directory.GetFiles(setupDirectory, "EvdeNia-*.zip").OrderByDescending(f => ReleaseFeeds.ParseVersion(VersionOf(f))).FirstOrDefault();
        if (zip is null) return null;
        if (!File.Exists(zip)) throw new SetupException($"Không thấy gói {zip}.");
        string descriptorFile = zip + ".release.json";
        // A zip without a descriptor is still accepted, but it is marked as not signed by the
        // publisher.
        if (!File.Exists(descriptorFile)) return new HostZip(zip, VersionOf(zip), Signed: false);   // gói tự xây – không chữ ký
        PackageDescriptor descriptor = Descriptor(File.ReadAllText(descriptorFile));
        FileInfo info = new(zip);
        // The file on disk must match the signed size and hash before the signature itself is
        // checked.
        if (descriptor.Product != "EvdeNia" || descriptor.Size != info.Length || !string.Equals(descriptor.Sha256, Sha256(zip), StringComparison.OrdinalIgnoreCase))
            throw new SetupException($"Gói {Path.GetFileName(zip)} không khớp tệp chữ ký đi kèm (hỏng khi chép?).");
        if (!VerifyDescriptor(descriptor)) throw new SetupException($"Chữ ký gói {Path.GetFileName(zip)} không hợp lệ với khóa nhà cung cấp.");
        return new HostZip(zip, descriptor.Version, Signed: true);
    }

    /// <summary>Giải nén host.zip, trả thư mục chứa evdenia-release.json (có thể là thư mục con duy nhất trong gói).</summary>
    public static string Extract(string zip, string directory)
    {
        // Extraction always starts from an empty directory, so files from an earlier package
        // cannot mix in.
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        Directory.CreateDirectory(directory);
        string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zip))
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(directory, entry.FullName));
                // Every entry path is resolved to a full path and must stay under the extraction
                // root with its trailing separator. Entries such as "../x" or absolute names are
                // rejected, and so is a sibling folder whose name only starts with the same
                // prefix.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new SetupException("Gói có đường dẫn ra ngoài thư mục giải nén.");
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, overwrite: true); }
            }
        if (File.Exists(Path.Combine(directory, "evdenia-release.json"))) return directory;
        string[] subs = Directory.GetDirectories(directory);
        // Some packages wrap everything in one top-level folder. That folder is used only when it
        // is the single subdirectory and it holds evdenia-release.json.
        return subs is [{ } one] && File.Exists(Path.Combine(one, "evdenia-release.json"))
            ? one
            : throw new SetupException("Không phải gói EvdeNia (thiếu evdenia-release.json).");
    }

    private static PackageDescriptor Descriptor(string json)
    {
        // A null result from "null" JSON and malformed JSON both surface as SetupException.
        try { return JsonSerializer.Deserialize(json, SetupJson.Default.PackageDescriptor) ?? throw new SetupException("Tệp chữ ký gói trống."); }
        catch (JsonException) { throw new SetupException("Tệp chữ ký gói không đọc được."); }
    }

    /// <summary>Gói do nhà cung cấp ký: bất kỳ khóa trong đội khóa phát hành là đủ.</summary>
    private static bool VerifyDescriptor(PackageDescriptor descriptor) => ReleaseFeeds.VerifyAny(
        ReleaseFeeds.HostKeys, ReleaseFeeds.PackageMessage(descriptor.Product, descriptor.Version, descriptor.Sha256, descriptor.Size), descriptor.Signature, descriptor.Signatures);

    private static string VersionOf(string zip)
    {
        // For example, "EvdeNia-1.6.0.zip" yields "1.6.0". A name without the prefix is returned
        // whole.
        string name = Path.GetFileNameWithoutExtension(zip);   // EvdeNia-1.6.0
        return name.StartsWith("EvdeNia-", StringComparison.OrdinalIgnoreCase) ? name["EvdeNia-".Length..] : name;
    }

    /// <summary>
    /// The hex output is lowercase, so callers compare it against a lowercased catalog hash or use
    /// a case-insensitive comparison.
    /// </summary>
    private static string Sha256(string file) { using var stream = File.OpenRead(file); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
}
