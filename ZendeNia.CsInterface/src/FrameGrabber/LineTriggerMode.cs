namespace ZendeNia.CsInterface.FrameGrabber
{
    /// <summary>
    ///  Valid Line Trigger Modes for the frame grabber.
    /// </summary>
    public enum LineTriggerMode
    {
        /// <summary>
        /// free running (internal pixel clock based)
        /// </summary>
        FREE_RUN = 0,

        /// <summary>
        /// (internal pixel clock based) transfer on extern trigger
        /// CLSER_DATA_VALID
        /// </summary>
        GRABBER_CONTROLLED,

        /// <summary>
        /// (internal pixel clock based) transfer of n lines on trigger pulse,
        /// STROBE_1 = trigger; DATA VALID
        /// </summary>
        ASYNC_TRIGGER,

        /// <summary>
        /// (external pixel clock based) transfer on extern trigger 
        /// CLSER_DATA_VALID, CLSER_PIXCLK
        /// </summary>
        GRABBER_CONTROLLED_SYNCHRON,

        /// <summary>
        /// (internal pixel clock based) transfer of n lines on activating software trigger
        /// STROBE_1 = trigger; DATA VALID
        /// </summary>
        ASYNC_SOFTWARE_TRIGGER,

        /// <summary>
        /// (internal pixel clock based) transfer of n lines on trigger pulse (length = no_of_lines),
        /// STROBE_1 = trigger; DATA VALID
        /// only available with TriggerMulti.c.applet
        /// </summary>
        ASYNC_GATED,

        /// <summary>
        /// (internal pixel clock based) transfer of multiple frames with n lines on trigger pulse (length = no_of_lines),
        /// STROBE_1 = trigger; DATA VALID
        /// only available with TriggerMulti.c.applet
        /// </summary>
        ASYNC_GATED_MULTIFRAME,

        /// <summary>
        /// (internal pixel clock based) transfer of n lines on trigger pulse, additional software trigger events are queued up to 64,
        /// STROBE_1 = trigger; DATA VALID
        /// only available with TriggerMulti.c.applet
        /// </summary>
        ASYNC_SOFTWARE_TRIGGER_QUEUED,
    }
}
