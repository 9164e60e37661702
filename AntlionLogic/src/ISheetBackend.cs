using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Antlion.Contract;

namespace Antlion.Logic;

/// 一本表格對 Antlion 的了解範圍。GSheets 和 Excel 實作不同，呼叫端不用
/// 知道底下是哪種。
///
/// 三段式布局：
///   1. 輸入（程式碼產生）
///   2. 程式碼              — 原始碼本身
///   3. 連往的輸出          — 執行或推回雲端後填入
public interface ISheetBackend
{
    /// <summary>
    /// Callers pick or report the backend by this key; only the two listed values are expected, so
    /// adding a backend means a new key.
    /// </summary>
    string Name { get; }   // "googlesheets" | "excel"

    /// 建立工作簿、佔好分頁（輸入在最左、輸出緊接）、順手做好標題列樣式。
    Task<SheetSource> CreateWorkbookAsync(string title, IReadOnlyList<string> pages,
                                          string? projectId, CancellationToken ct);

    /// 把解析標籤後的數值寫回輸出分頁。
    Task<SheetWriteReport> WriteBlocksAsync(SheetSource src, IReadOnlyList<ResultBlock> blocks, CancellationToken ct);

    /// 「連往輸入」：把 Antlion 端的輸入值寫進表格的輸入分頁。
    /// 按名稱比對，不逐欄位比 — 使用者會在前面新增欄位，硬編位置會打錯。
    /// 填不進去的欄位列在報告裡。
    Task<SheetWriteReport> SeedInputPagesAsync(SheetSource src, IReadOnlyList<ResultBlock> blocks, CancellationToken ct);

    /// <summary>
    /// Runs separately from creation, so formatting can be reapplied to an existing workbook
    /// without rewriting any values.
    /// </summary>
    Task ApplyFormatAsync(SheetSource src, CancellationToken ct);

    /// 清掉舊版留下的外部參照公式（打開外部表格會斷）。
    Task<SheetMigrateReport> MigrateAsync(SheetSource src, CancellationToken ct);

    /// 讀分頁。
    Task<SheetBook> ReadPagesAsync(SheetSource src, IReadOnlyList<string> pages, CancellationToken ct);
}
