/*
 * A serializable holder for a drawing's scale text, factor, annotation scale name, entity handle,
 * insertion date and fingerprint. Nothing is computed here.
 */
using System;

namespace BelveTix.AutocadDrawing.Models
{
    [Serializable]
    public class DrawingScaleInfo
    {
        public DrawingScaleInfo()
        {
        }

        public string ScaleText { get; set; }
        public double ScaleFactor { get; set; }
        public string ScaleEntityHandle { get; set; }
        public string AnnotationScaleName { get; set; }
        public DateTime InsertionDate { get; set; }
        public string EntityFingerprint { get; set; }

    }
}
