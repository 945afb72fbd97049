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
    /// Trigger input source codes: -1 selects software triggering, 0 to 7 select numbered inputs,
    /// and 16 to 19 select front-connector GPI inputs.
    /// </summary>
    public enum Trigger {
        TRGINSOFTWARE=-1,
        TRGINSRC_0=0,
        TRGINSRC_1=1,
        TRGINSRC_2=2,
        TRGINSRC_3=3,
        TRGINSRC_4=4,
        TRGINSRC_5=5,
        TRGINSRC_6=6,
        TRGINSRC_7=7,
        /// <summary>
        /// These GPI names reuse the values 0 to 7, so Enum.ToString or parsing a number back may
        /// return either alias for the same code.
        /// </summary>
        TRGINSRC_GPI_0=0,
        TRGINSRC_GPI_1=1,
        TRGINSRC_GPI_2=2,
        TRGINSRC_GPI_3=3,
        TRGINSRC_GPI_4=4,
        TRGINSRC_GPI_5=5,
        TRGINSRC_GPI_6=6,
        TRGINSRC_GPI_7=7,
        /// <summary>
        /// Front GPI codes start at 16, and no name here has a value from 8 to 15.
        /// </summary>
        TRGINSRC_FRONT_GPI_0=16,
        TRGINSRC_FRONT_GPI_1=17,
        TRGINSRC_FRONT_GPI_2=18,
        TRGINSRC_FRONT_GPI_3=19,
    }
}
