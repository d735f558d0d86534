/*
 * Marker attribute with no members or behavior, used only to tag code.
 */
using System;

public class DebugMethodAttribute : Attribute
{
    public DebugMethodAttribute()
    {
    }
}
