namespace SpaceMap.Controls;

/// <summary>
/// The appearance one ribbon command wants.
/// </summary>
public enum RibbonLook
{
    /// <summary>An icon above a caption -- the common large button.</summary>
    Labelled,
    /// <summary>The icon alone, for small buttons in a cramped group.</summary>
    IconOnly,
    /// <summary>Several options shown at once.</summary>
    Gallery,
    /// <summary>A one-of-several pick shown inline.</summary>
    Segment,
}

/// <summary>
/// The kind of ribbon command: a plain button, an accented button, an
/// on/off toggle, or a menu.
/// </summary>
public enum RibbonKind
{
    /// <summary>
    /// Declaration order fixes the underlying values 0 to 3; anything that stores or exchanges
    /// these as ints depends on that order.
    /// </summary>
    Button,
    Accent,
    Toggle,
    Menu,
}
