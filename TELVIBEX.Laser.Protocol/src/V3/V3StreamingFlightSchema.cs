/*
 * Names the format version and gives the column header of the CSV log that records V3 streaming
 * submissions, acknowledgements, status, guard timing and abort steps.
 */
namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>Schema for the V3 streaming/flight CSV.</summary>
public static class V3StreamingFlightSchema
{
    /// <summary>
    /// Kept apart from Header so a reader can identify the column layout before parsing rows by
    /// position.
    /// </summary>
    public const string Version = "V3StreamingFlight/2";
    /// <summary>
    /// The pieces are joined at compile time into one line, so every piece except the last must end
    /// with a comma, or two column names fuse.
    /// </summary>
    public const string Header =
        "sequence,event,elapsed_us,thread_id,success,batch,sent_before,point_count,byte_count,physical_cycles," +
        "submit_us,submit_gap_us,producer_queue_depth,fifo_fill,first_x,first_y,first_hold,first_laser,first_power," +
        "last_x,last_y,last_hold,last_laser,last_power,ack_generation,ack_completed,ack_raw_completed,ack_fpga_elapsed_ms," +
        "ack_receive_ticks,ack_batch_seq,ack_status,status_tick,status_frame_seq,session_status,alarm_flags,current_x,current_y," +
        "guard_packet,guard_barrier_generation,guard_delivered_cycles,guard_lead_before_ms,guard_planned_lead_ms,guard_continuity_before_ms,guard_continuity_after_ms,guard_measured_lead_ms,effective_ack_age_ms," +
        "abort_operation,abort_attempt,abort_reset_attempted,abort_reset_ok,abort_stop_supported,abort_stop_requested,abort_stop_attempted,abort_stop_ok,abort_write_attempted,abort_write_ok,abort_idle_confirmed,abort_red_release_attempted,abort_red_release_ok,abort_terminal";
}
