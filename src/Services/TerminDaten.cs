/*
 * Plain data for TerminErstellenAsync: subject, description, start, reminder minutes.
 */
using System;

namespace DokuSuche.Services;

public class TerminDaten
{
    public string Betreff { get; set; }
    public string Beschreibung { get; set; }
    public DateTime StartZeit { get; set; }
    public int ErinnerungMinuten { get; set; }
}
