/*
 * Declares the vinyl renderer's quality levels, the outcomes of a redraw and the exception type
 * whose messages VinylContainer fills with setup instructions.
 */
using System;

namespace MibeLix
{
    /// <summary>Render target quality of the vinyl renderer.</summary>
    enum VinilizerQuality
    {
        /// <summary>
        /// Settings stores these values as int, so each level needs a distinct value.
        /// </summary>
        VERY_HIGH = 2,
        HIGH = 1,
        MEDIUM = 0,
    }

    /// <summary>
    /// Outcome of a render target redraw.
    /// </summary>
    enum RenderResult
    {
        /// <summary>
        /// Complete and Partial both mean an image was saved; RetryLater saves nothing.
        /// </summary>
        Complete,
        Partial, // some layers or decals were skipped
        RetryLater, // waiting for a crew logo download
    }

    class BoosterException : Exception
    {
        public BoosterException(string message) : base(message) { }
        public BoosterException(string message, Exception inner) : base(message, inner) { }
    }
}
