/**
 * This file was generated automatically.
 * Created: 10/19/2021 10:52:01 AM
 *
 * Enums definition file
 *
**/


namespace ZendeNia.CsInterface.FrameGrabber
{
    /// <summary>
    /// Values written to the polarity identifiers; 0 selects high active and 1 low active.
    /// </summary>
    public enum Polarity {
        HIGH_ACTIVE=0,
        LOW_ACTIVE=1,
    }
}
