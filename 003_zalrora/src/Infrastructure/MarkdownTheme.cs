/*
 * Mutable set of colours and callbacks for Markdown rendering. Every member is nullable, so any
 * reader must handle an unset brush or handler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace zalrora.Infrastructure
{
    internal sealed class MarkdownTheme
    {
        public Brush? Text { get; set; }
        public Brush? Heading { get; set; }
        public Brush? Link { get; set; }
        public Brush? CodeForeground { get; set; }
        public Brush? CodeBackground { get; set; }
        public Brush? Border { get; set; }
        public Action<IReadOnlyList<string>>? ActionsRequested { get; set; }
        public Action<string>? LinkClicked { get; set; }
    }
}
