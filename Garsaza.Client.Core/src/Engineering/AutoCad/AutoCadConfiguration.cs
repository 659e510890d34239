namespace Garsaza.Client.Core.Engineering.AutoCad;

/// <summary>
/// 描述 AutoCAD 安装与外挂程序路径配置。
/// </summary>
/// <param name="WorkspaceRoot">统一工程结果目录。</param>
/// <param name="InstallRoot">AutoCAD 安装目录。</param>
/// <param name="ReaderAssembly">DWG 读取器外挂程序路径。</param>
/// <param name="RectangleAssembly">矩形导出器外挂程序路径。</param>
public sealed record AutoCadConfiguration(
    string WorkspaceRoot,
    string InstallRoot,
    string ReaderAssembly,
    string RectangleAssembly);
