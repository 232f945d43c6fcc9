/*
 * Holds, as constants, the Fody and Costura versions that processed this assembly.
 */
using System;using System.Collections.Generic;

internal class ProcessedByFody
{
    internal const string FodyVersion = "4.2.1.0";

    internal const string Costura = "3.3.3.0";
}
