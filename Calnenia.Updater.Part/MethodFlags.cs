/*
 * Bit flags that combine, so Optional and Pinned together give 3.
 */
using System;

[Flags]
internal enum MethodFlags
{
	Optional = 1,
	Pinned = 2
}
