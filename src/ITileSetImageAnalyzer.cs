/*
 * Declares a disposable analyzer that keeps a histogram for a grid of tile images. Callers give it
 * the histogram at Initialize and then report changes to the grid's size and per-cell images,
 * optionally grouped between BatchBegin and BatchEnd.
 */
using System;
using System.Drawing;

namespace Rendario.Applications.Common.ImageAnalysis
{
    public interface ITileSetImageAnalyzer : IImageAnalyzer, IDisposable
    {
        void Initialize(IHistogram histogram);

        IHistogram Histogram { get; }

        void BatchBegin();
        void BatchEnd();
        void Reset();

        void Resize(int newColumns, int newRows);

        /// <summary>
        /// Cells are addressed by column and row, and each image contributes only the region given
        /// by subRect.
        /// </summary>
        void TileImageAdded(int column, int row, string imagePath, Rectangle subRect);
        void TileImageRemoved(int column, int row, string imagePath, Rectangle subRect);
        void TileImageChanged(int column, int row, string oldImagePath, string newImagePath, Rectangle oldSubRect, Rectangle newSubRect);
        void TileImageRenamed(int column, int row, string oldImagePath, string newImagePath);
        /// <summary>
        /// A move carries only grid positions, with no path or sub-rectangle, unlike the other tile
        /// notifications.
        /// </summary>
        void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow);
    }
}
