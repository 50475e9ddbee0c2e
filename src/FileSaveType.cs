/// <summary>
/// 文件保存的格式, the name is the file's extension.
/// </summary>
public enum FileSaveType
{
    CSV,
}
