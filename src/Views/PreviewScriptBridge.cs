/*
 * Gives COM callers, which ComVisible permits, entry points that forward to the owning HomeView's
 * loaders for the next page batch, a sheet, a block of sheet rows or the next CSV batch. Each
 * request is marshalled onto the WPF UI thread before it touches controls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace PstSplit.Views
{
    [ComVisible(true)]
    public class PreviewScriptBridge
    {
        private readonly HomeView _owner;

        public PreviewScriptBridge(HomeView owner)
        {
            // Rejects a null owner here, so the forwarding methods can use _owner without checks.
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public void RequestNextPage()
        {
            try
            {
                // Marshal back to the UI thread before touching controls.
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    await _owner.LoadNextLazyPageBatchAsync();
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// sheetIndex and startRow are passed through unchanged, with no range check at this point.
        /// </summary>
        public void RequestRows(int sheetIndex, int startRow)
        {
            try
            {

                Application.Current.Dispatcher.Invoke(async () =>
                {
                    await _owner
                        .LoadExcelRowsOnDemandAsync(
                            sheetIndex,
                            startRow);
                });

            }
            catch (Exception)
            {
            }
        }

        public void RequestSheet(int sheetIndex)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    await _owner
                        .LoadExcelSheetOnDemandAsync(
                            sheetIndex);
                });
            }
            catch (Exception)
            {
            }
        }

        public void RequestNextCsvBatch()
        {
            try
            {
                // BeginInvoke queues the work and returns at once, so the caller is not blocked.
                // The inner catch is what handles errors thrown after the await, because those
                // escape the outer try.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(async () =>
                    {
                        try
                        {
                            await _owner.LoadNextCsvBatchAsync();
                        }
                        catch (Exception)
                        {
                            // prevent WPF crash path
                        }
                    }));
            }
            catch (Exception)
            {
            }
        }
    }
}
