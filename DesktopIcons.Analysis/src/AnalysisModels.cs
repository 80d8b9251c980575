/*
 * Defines three enumerations of choices: path fill modes, icon categories and layout styles.
 */
using OpenCvSharp;

namespace DesktopIcons.Analysis;

public enum PathFill { Centre, Spread, SpreadLoop }


public enum IconCategory
{
    System, Browsers, Games, DevTools, Creative, Media, Communication, Apps, Folders, Documents,
}

public enum LayoutStyle { Auto, Orbit, Halo, Spiral, Starfield, Wave }
