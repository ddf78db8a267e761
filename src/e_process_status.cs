namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// Enumeration that indicates the current state of an communications or operation process.
    /// </summary>
    public enum e_process_status
    {
        /// <summary>
        /// The process could not be identified.
        /// </summary>
        unknown = 0, 
        /// <summary>
        /// The process has been initialized but has taken no action.
        /// </summary>
        initializing = 1,
        /// <summary>
        /// The communications process is connecting to the slave or is attempting to communicate.
        /// </summary>
        connecting = 2, 
        /// <summary>
        /// The process has connected to the slave and is now transferring data to it.
        /// </summary>
        transfer_data = 3, 
        /// <summary>
        /// The process has encountered an error.
        /// </summary>
        error = 4, 
        /// <summary>
        /// The process has successfully completed a data communications transfer.
        /// </summary>
        completed = 5, 
        /// <summary>
        /// The process is sending a reset to the slave.
        /// </summary>
        resetting = 6, 
        /// <summary>
        /// The communications process is currently scanning for slaves.
        /// </summary>
        scanning = 7, 
        /// <summary>
        /// The communications process is waiting for a reset to be applied to the slave.
        /// </summary>
        waiting_for_reset = 8, 
        /// <summary>
        /// The communications process is waiting for the device to be completely restarted.
        /// </summary>
        waiting_for_restart = 9, 
        /// <summary>
        /// The communications process has timed out while waiting for data or has not received a response from 
        /// the device, as expected.
        /// </summary>
        timeout = 10, 
        /// <summary>
        /// Multiple errors encountered; may typically be returned from a device diagnostic check.
        /// </summary>
        error_multi = 11 
    }
}
