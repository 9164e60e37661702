using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Antlion.Logic;

/// <summary>
/// Writes the workbook INTO THE LIVE EXCEL WINDOW through COM instead of rewriting the file.
/// While the file is open in Excel it is locked, so a package write cannot reach it; driving the
/// running Excel instance is the path that writes a locked, open file. Only cell contents are
/// replaced, formatting is not touched, and the workbook is saved afterwards.
/// </summary>
internal static class XlsxComWriter
{
  // 0x80010001 = RPC_E_CALL_REJECTED, 0x800AC472 = VBA_E_IGNORE:
  // Excel says "busy" while a cell editor is open.
  private const int RpcCallRejected = unchecked((int)0x80010001);
  private const int VbaIgnore = unchecked((int)0x800AC472);

  [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID")]
  private static extern int CLSIDFromProgID(
      [MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

  [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject")]
  private static extern int GetActiveObject(
      ref Guid clsid, nint reserved,
      [MarshalAs(UnmanagedType.Interface)] out object obj);

  public static int Write(string path, Dictionary<string, List<List<string>>> grids)
  {
    // Excel reports a workbook's FullName as an absolute path, so the match below needs one too.
    string full = Path.GetFullPath(path);

    object appObj = GetActiveExcel();
    if (appObj == null)
      throw new SheetsException(SheetsFailure.Local, "실행 중 엑셀 없음: " + full,
        "The file is locked but no running Excel could be reached. Close the file in Excel, then press Run again.");

    // The workbook comes from the RUNNING instance, so its Worksheets hold the pages open in Excel.
    object wbObj = null;
    try
    {
      wbObj = Busy(() => FindWorkbook(appObj, full));
      if (wbObj == null)
        throw new SheetsException(SheetsFailure.Local, "열린 워크북 못 찾음: " + full,
          "The file is locked, but the running Excel does not have it open (another Excel instance or " +
          "another program may hold it). Close it there, then press Run again.");

      var existing = Busy(() => SheetNames(wbObj));

      // Pages the workbook does not have are reported together, before anything is written.
      var missing = new List<string>();
      // The missing-page check runs before any write, so a failing run leaves every page as it
      // was.
      foreach (string page in grids.Keys)
        if (!existing.Contains(page)) missing.Add(page);
      if (missing.Count > 0)
        throw new SheetsException(SheetsFailure.Local, "COM 경로에 없는 페이지: " + string.Join(", ", missing),
          $"This workbook does not have {(missing.Count == 1 ? "the page" : "these pages")} yet: {string.Join(", ", missing)}. " +
          "Antlion cannot format a new page while Excel has the file open. Close the workbook in Excel and press Run once - " +
          "after that you can keep it open and the values will keep updating.");

      int wrote = 0;
      foreach (var kv in grids)
      {
        string page = kv.Key;
        var grid = kv.Value;
        // Each page runs as its own retried call, so a busy rejection repeats only that page's
        // clear and write, not the pages already done.
        wrote += Busy(() => WriteSheet(wbObj, page, grid));
      }
      // The workbook is saved only after every page has been written.
      Busy<object>(() => { ((dynamic)wbObj).Save(); return null; });
      return wrote;
    }
    catch (COMException e)
    {
      // Only COMExceptions are wrapped here; a SheetsException thrown above passes through
      // unchanged.
      throw new SheetsException(SheetsFailure.Local, $"COM 쓰기 실패 0x{e.HResult:X8}: {full}",
        $"Could not write into the open Excel window ({e.Message.Trim()}). Close the file in Excel, then press Run again.");
    }
    finally
    {
      if (wbObj != null) Marshal.ReleaseComObject(wbObj);
      // appObj is released on every path. The null check above throws before this try, so appObj
      // is never null here.
      Marshal.ReleaseComObject(appObj);
    }
  }

  /// <summary>
  /// Retries only the two "busy" HRESULTs; any other COMException passes straight through to the
  /// caller. Twelve attempts with a 250 ms pause give up after about three seconds. A retry reruns
  /// the whole delegate from the start, so each delegate must be safe to repeat.
  /// </summary>
  private static T Busy<T>(Func<T> f)
  {
    for (int attempt = 0; attempt < 12; attempt++)
    {
      try { return f(); }
      catch (COMException e) when (e.HResult == RpcCallRejected || e.HResult == VbaIgnore)
      {
        System.Threading.Thread.Sleep(250);
      }
    }
    throw new SheetsException(SheetsFailure.Local, "엑셀 통화 중(셀 편집 추정)",
      "Excel is busy - a cell is probably mid-edit. Press Enter in Excel to finish the cell, then press Run again.");
  }

  private static object GetActiveExcel()
  {
    Guid clsid;
    // A non-zero HRESULT from either call means no running Excel is reachable. Write turns the
    // null into a user-facing error.
    if (CLSIDFromProgID("Excel.Application", out clsid) != 0) return null;
    if (GetActiveObject(ref clsid, IntPtr.Zero, out object obj) != 0) return null;
    return obj;
  }

  // The workbook whose FullName is OUR file. A workbook open under another path is not found,
  // and the run says so instead of writing into the wrong open file.
  private static object FindWorkbook(object appObj, string full)
  {
    dynamic wbs = ((dynamic)appObj).Workbooks;
    object collection = wbs;
    try
    {
      int count = (int)wbs.Count;
      for (int i = 1; i <= count; i++)
      {
        object wb = wbs[i];
        string name = "";
        try { name = (string)((dynamic)wb).FullName; }
        catch (COMException) { }
        // The comparison ignores case, matching how Windows compares paths. A workbook whose
        // FullName cannot be read keeps the empty name and never matches.
        if (string.Equals(name, full, StringComparison.OrdinalIgnoreCase)) return wb;
        // Every non-matching workbook is released here; the matching one is returned unreleased,
        // and Write releases it.
        Marshal.ReleaseComObject(wb);
      }
      return null;
    }
    finally
    {
      Marshal.ReleaseComObject(collection);
    }
  }

  private static HashSet<string> SheetNames(object wbObj)
  {
    // Sheet names are gathered case-insensitively, matching the lookup in WriteSheet.
    var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    object ws = ((dynamic)wbObj).Worksheets;
    try
    {
      int n = (int)((dynamic)ws).Count;
      for (int i = 1; i <= n; i++)
      {
        object sheet = ((dynamic)ws)[i];
        try { names.Add((string)((dynamic)sheet).Name); }
        finally { Marshal.ReleaseComObject(sheet); }
      }
    }
    finally
    {
      Marshal.ReleaseComObject(ws);
    }
    return names;
  }

  private static int WriteSheet(object wbObj, string page, List<List<string>> grid)
  {
    object wsCollection = ((dynamic)wbObj).Worksheets;
    object sheet = null;
    bool wasProtected = false;
    try
    {
      int n = (int)((dynamic)wsCollection).Count;
      for (int i = 1; i <= n; i++)
      {
        object candidate = ((dynamic)wsCollection)[i];
        if (string.Equals((string)((dynamic)candidate).Name, page, StringComparison.OrdinalIgnoreCase))
        { sheet = candidate; break; }
        Marshal.ReleaseComObject(candidate);
      }
      if (sheet == null)
        throw new SheetsException(SheetsFailure.Local, "COM 경로에 없는 페이지: " + page,
          $"'{page}' does not exist in this workbook yet, and Antlion cannot format a new page while Excel has the file open. " +
          $"Close the workbook in Excel and press Run once - after that you can keep it open and the values will keep updating.");

      // A result page is protected (without a password) when it is formatted: it is unprotected
      // for the write and protected again afterwards.
      wasProtected = (bool)((dynamic)sheet).ProtectContents;
      if (wasProtected) ((dynamic)sheet).Unprotect();
      object sheetCells = ((dynamic)sheet).Cells;
      try
      {
        // Stale content must not survive: cells outside the new grid are cleared first.
        ((dynamic)sheetCells).ClearContents();
      }
      finally
      {
        Marshal.ReleaseComObject(sheetCells);
      }

      int rows = grid.Count, cols = 0;
      foreach (var row in grid) if (row.Count > cols) cols = row.Count;
      // An empty grid still leaves the page cleared, because the clear above has already run.
      if (rows == 0 || cols == 0) return 0;

      // 2D array -> one Range.Value2 assignment. A per-cell loop would be thousands of COM round-trips.
      var data = new object[rows, cols];
      for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++)
          data[r, c] = c < grid[r].Count ? Coerce(grid[r][c]) : null;

      object tl = ((dynamic)sheet).Cells[1, 1];
      object br = ((dynamic)sheet).Cells[rows, cols];
      object range = ((dynamic)sheet).Range[tl, br];
      try { ((dynamic)range).Value2 = data; }
      finally { Marshal.ReleaseComObject(range); Marshal.ReleaseComObject(br); Marshal.ReleaseComObject(tl); }

      return rows;
    }
    finally
    {
      if (wasProtected) ((dynamic)sheet).Protect();
      if (sheet != null) Marshal.ReleaseComObject(sheet);
      Marshal.ReleaseComObject(wsCollection);
    }
  }

  // Numbers go in as doubles; everything else is written as text, so a leading zero survives.
  private static object Coerce(string s)
  {
    // Returning null leaves the cell empty rather than writing an empty string or a lone
    // apostrophe.
    if (s.Length == 0) return null; // empty cell; ClearContents already cleared it
    double d;
    // A value becomes a double only when SheetGrid.IsNumeric accepts it and it also parses under
    // the invariant culture, so a comma decimal such as "1,5" stays text.
    if (SheetGrid.IsNumeric(s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
      return d;
    // Everything not taken as a number takes this path, including text such as "007", so Excel
    // does not turn it into the number 7.
    return "'" + s; // apostrophe prefix makes Excel keep the value as text
  }
}
