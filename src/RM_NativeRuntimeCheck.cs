/*
 * Looks for three runtime DLLs in the Windows system folder. Any missing names go to the log and a
 * popup, and the caller can also request a confirmation when all are found.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// ネイティブプラグインが使う実行時ライブラリ（Windows の Visual C++ ランタイム）が入っているかを確かめ、無ければ案内する。
/// Windows 以外では確かめるものが無い。
/// </summary>
public static class RM_NativeRuntimeCheck
{
    private static readonly string[] WindowsRuntimeFiles = { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" };

    /// <summary>足りなければ案内を出す。showWhenPresent なら、そろっているときもそう伝える。</summary>
    public static void NotifyIfMissing(bool showWhenPresent)
    {
        // On systems other than Windows nothing counts as missing, so only the showWhenPresent
        // popup can appear there.
        string[] missing = FindMissing();
        if (missing.Length > 0)
        {
            Debug.LogWarning("[NativeRuntime] 見つからないライブラリ: " + string.Join(", ", missing));
            // The comma-joined names go both to the warning log and, as the second argument to
            // RM_Loc.T, into the popup message.
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("必要なランタイムがありません"),
                RM_Loc.T("Microsoft Visual C++ 再頒布可能パッケージ（x64）をインストールしてから、アプリを起動し直してください。\n見つからないファイル: {0}", string.Join(", ", missing)));
        }
        else if (showWhenPresent)
        {
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("ランタイムの確認"), RM_Loc.T("必要なランタイムはそろっています。"));
        }
    }

    private static string[] FindMissing()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // A file counts as missing whenever File.Exists returns false, which also happens when the
        // path cannot be accessed.
        return WindowsRuntimeFiles.Where(f => !File.Exists(Path.Combine(system, f))).ToArray();
    }
}
