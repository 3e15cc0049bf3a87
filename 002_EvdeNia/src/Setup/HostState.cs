namespace EvdeNia.Setup;

/// <summary>Trạng thái máy đối với EvdeNia – quyết định menu bộ cài.</summary>
enum HostState
{
    /// <summary>Chưa có dấu vết EvdeNia – cài mới.</summary>
    None,
    /// <summary>Đã cài – mở GUI/nâng cấp/sửa chữa/gỡ.</summary>
    Installed,
    /// <summary>Còn dữ liệu của lần cài trước (đã gỡ, giữ dữ liệu) – cài lại nối dữ liệu cũ hoặc cài mới.</summary>
    Leftover
}
