namespace PelviZo.Core.Math.Elements;

/// <summary>
/// Markdown structural line types (Notion-style).
/// Each type determines the font size, bold/italic, color,
/// paragraph spacing, indentation, and optional marker (bullet, number, line).
/// </summary>
public enum MdLineType
{
    // ── Normal text ──
    Normal,         // Standard 13px paragraph

    // ── Headings ──
    Heading1,       // # H1 — 20px bold
    Heading2,       // ## H2 — 17px bold
    Heading3,       // ### H3 — 14px bold
    /// <summary>
    /// Uses the same 13px size as Normal; only bold sets it apart.
    /// </summary>
    Heading4,       // #### H4 — 13px bold

    // ── Lists ──
    BulletDisc,     // - item  (• large disc)
    BulletCircle,   // -- item (◦ small circle)
    /// <summary>
    /// A bare "---" is HorizontalRule below; only "---" followed by item text is BulletSquare.
    /// </summary>
    BulletSquare,   // --- item (▪ small square)
    NumberedList,   // N. item (1. 2. 3.)

    // ── Blockquote ──
    Blockquote,     // > text (vertical left bar)

    // ── Horizontal rules ──
    HorizontalRule,         // --- (thin simple line)
    ThickHorizontalRule,    // ==== (thick dark line)

    // ── Tasks ──
    CheckboxChecked,    // [x] text (☑ checked)
    /// <summary>
    /// The unchecked form starts with "- ", the same start as a BulletDisc line, while the checked
    /// form has no dash.
    /// </summary>
    CheckboxUnchecked,  // - [ ] text (☐ unchecked)
}

/// <summary>
/// Markdown inline style types.
/// Applied to character ranges within a single MdLine.
/// </summary>
public enum MdStyle
{
    Normal,         // Regular text lump content
    H1,             // Legacy alias — same as Normal in line-level contexts
    H2,             // Legacy alias
    H3,             // Legacy alias
    Bold,           // **text**
    Italic,         // *text*
    BoldItalic,     // ***text***
    Code,           // `text` — monospace with background
    Strikethrough,  // ~~text~~
    Small,          // S(text) — 10pt mini font
    Small50,        // S50(text) — 5pt tiny font
    Small40,        // S40(text) — 4pt mini font
    Subscript,      // ₍text₎ or V({text})
    Superscript,    // ^(text) or C^({text})
    Heading,        // heading text, drawn bold in tables
    LatexInline,    // inline LaTeX, drawn bold in tables
    SuperSuperLevel3, // third-level superscript, drawn at 0.4 size in tables
    InlineMathSub,  // subscript split off by TableRenderer
    InlineMathSuper, // superscript split off by TableRenderer
}
