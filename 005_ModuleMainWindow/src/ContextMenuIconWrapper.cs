namespace ModuleMainWindow
{
    /// <summary>
    /// Maps the context menu icons to the glyphs of the application's symbol font.
    /// </summary>
    public sealed class ContextMenuIconWrapper
    {
        public enum IconIndex
        {
            Answer,
            ClearPresence,
            Create,
            Edit,
            Email,
            Forward,
            Im,
            Info,
            Logout,
            Pause,
            Play,
            Quit,
            Remove,
            Search,
            SwitchedOff,
            SwitchedOn,
            TwinningActive,
            TwinningInactive,
        }

        /// <summary>
        /// The single shared instance; the private constructor means no other instance can be
        /// created.
        /// </summary>
        public static ContextMenuIconWrapper Instance { get; } = new ContextMenuIconWrapper();

        private ContextMenuIconWrapper()
        {
        }

        /// <summary>
        /// Returns the symbol-font glyph for a menu icon. Answer and SwitchedOn both map to the
        /// phone glyph.
        /// </summary>
        public string this[IconIndex index]
        {
            get
            {
                switch (index)
                {
                    case IconIndex.Answer: return GlyphMapping.phone;
                    case IconIndex.ClearPresence: return GlyphMapping.ArrowReturnLeft;
                    case IconIndex.Create: return GlyphMapping.PlusSign;
                    case IconIndex.Edit: return GlyphMapping.pen;
                    case IconIndex.Email: return GlyphMapping.envelope;
                    case IconIndex.Forward: return GlyphMapping.ArrowRight;
                    case IconIndex.Im: return GlyphMapping.ChatBubble;
                    case IconIndex.Info: return GlyphMapping.LetterI;
                    case IconIndex.Logout: return GlyphMapping.LogOut;
                    case IconIndex.Pause: return GlyphMapping.ButtonPause;
                    case IconIndex.Play: return GlyphMapping.ButtonPlay;
                    case IconIndex.Quit: return GlyphMapping.power;
                    case IconIndex.Remove: return GlyphMapping.trashcan;
                    case IconIndex.Search: return GlyphMapping.MagnifyingGlass;
                    case IconIndex.SwitchedOff: return GlyphMapping.PhoneOff;
                    case IconIndex.SwitchedOn: return GlyphMapping.phone;
                    case IconIndex.TwinningActive: return GlyphMapping.Mobile;
                    case IconIndex.TwinningInactive: return GlyphMapping.MobileNot;
                    // A value outside the enum, such as a cast integer, yields null rather than
                    // throwing, so the menu item gets no glyph.
                    default: return null;
                }
            }
        }
    }
}
