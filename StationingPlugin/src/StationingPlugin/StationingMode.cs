/*
 * Declares a two-member enum whose explicit values start at one, so the default value zero matches
 * neither member.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace StationingPlugin
{
    public enum StationingMode
    {
        One = 1,
        Range = 2
    }
}
