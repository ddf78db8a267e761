/*
 * TaskStatus keeps a task's status, step and progress. It raises StatusChanged, with the task
 * object as sender, each time the status, the whole progress percent or the step changes. Each
 * raise builds a new TaskStatusEventArgs from the current values, so handlers get a separate
 * object rather than the live TaskStatus. Handlers run inside the setter that caused the change.
 */
using System;

namespace PRIDALIN.JalviRel
{
    /// <summary>
    /// progress_used is true only when one of the constructors taking a progress value is used.
    /// </summary>
    public class TaskStatusEventArgs : System.EventArgs
    {
        private object source = null;
        private e_process_status status = e_process_status.unknown;
        private byte progress = 0;
        private bool progress_used = false;
        private byte step_difference = 0;
        private string description = "";

        public TaskStatusEventArgs(object source, e_process_status status)
        {
            this.source = source;
            this.status = status;
        }

        /// <summary>
        /// Step-only form: status stays unknown and no progress is marked.
        /// </summary>
        public TaskStatusEventArgs(object source, byte step_difference)
        {
            this.source = source;
            this.step_difference = step_difference;
        }

        public TaskStatusEventArgs(object source, e_process_status status, byte progress)
            : this(source, status)
        {
            this.progress = progress;
            this.progress_used = true;
        }

        public TaskStatusEventArgs(object source, e_process_status status, string description)
            : this(source, status)
        {
            this.description = description;
        }

        public TaskStatusEventArgs(object source, e_process_status status, byte progress, string description)
            :this(source, status)
        {
            this.progress = progress;
            this.progress_used = true;
            this.description = description;
        }

        public bool ProgressUsed
        {
            get { return this.progress_used; }
        }

        public byte Progress
        {
            get { return this.progress; }
        }

        /// <summary>
        /// Settable so TaskStatus can add the step after building the args.
        /// </summary>
        public byte StepDifference
        {
            get { return this.step_difference; }
            set { this.step_difference = value; }
        }

        public e_process_status Status
        {
            get { return this.status; }
        }

        public string Description
        {
            get { return this.description; }
        }
        
        public object SourceTask
        {
            get { return this.source; }
        }

        /// <summary>
        /// The description shows only for error status, and the progress only when marked as used,
        /// e.g. "step=0, status=error, decription=timeout".
        /// </summary>
        public override string ToString()
        {
            return "step=" + this.step_difference
                +", status=" + this.status
                + (this.Status == e_process_status.error ? ", decription=" + this.description: "")
                + (this.progress_used ? ", progress=" + this.progress.ToString() : "");
        }
    }

    public class TaskStatus
    {
        public delegate void OnStatusChanged(object sender, TaskStatusEventArgs event_args);

        private e_process_status status = e_process_status.unknown;
        private byte _progress = 0;
        private byte step_difference = 0;
        /// <summary>
        /// Zero means progress is not tracked; see ProgressUsed.
        /// </summary>
        private uint progress_max = 0;
        private int progress_actual = 0;
        private string description = "";
        private object source_task = null;

        public event OnStatusChanged StatusChanged;

        public TaskStatus(object source_task)
        {
            this.source_task = source_task;
        }

        public TaskStatus(object source_task, e_process_status status)
            : this(source_task)
        {
            this.status = status;            
        }

        /// <summary>
        /// Sets the maximum without raising any event.
        /// </summary>
        public TaskStatus(object source_task, e_process_status status, uint progress_max)
            : this(source_task, status)
        {
            this.status = status;
            this.progress_max = progress_max;            
        }

        public int ProgressActual
        {
            get { return this.progress_actual; }
            set 
            {
                this.progress_actual = value;
                // Percentage of progress_max with the fraction cut off, e.g. 37 of 150 gives 24.
                // Only a change of the whole percent raises an event; without a maximum there
                // is no percentage, and the progress stays as it is.
                if (this.ProgressUsed)
                    this.progress = (byte)((this.progress_actual * 100f) / (float)progress_max);
            }
        }

        public uint ProgressMax
        {
            get { return this.progress_max; }
            // Does not recompute the percent or raise an event; the next ProgressActual assignment
            // does.
            set { this.progress_max = value; }
        }

        public string Description
        {
            get { return this.description; }
            // Raises no event; the new text goes out with the next status, step or percent change.
            set { this.description = value; }
        }

        /// <summary>
        /// The description is set before the status so that the raised event carries it. If the
        /// status is already error, no event is raised and the new text is not sent.
        /// </summary>
        public void SetErrorStatus(string description)
        {
            this.description = description;
            this.Status = e_process_status.error;
        }

        /// <summary>
        /// Raises only when the byte value changes. E.g. 36 and 37 of 150 both give 24, so only the
        /// first of them raises.
        /// </summary>
        private byte progress
        {
            get { return this._progress; }
            set 
            { 
                if (this._progress != value) {
                    this._progress = value;
                    if (this.StatusChanged != null)
                        this.StatusChanged(this.source_task, this.TaskStatusEventArgs);
                }
            }
        }

        public e_process_status Status
        {
            get { return this.status; }
            set
            {
                if (this.status != value)
                {
                    this.status = value;
                    if (this.StatusChanged != null)
                        this.StatusChanged(this.source_task, this.TaskStatusEventArgs);
                }
            }
        }

        public byte Step
        {
            get { return this.step_difference; }
            set
            {
                // The step is a one-shot difference: it goes out in one event and is then reset to
                // 0, so Step reads 0 again and later events carry 0. Setting 0 raises nothing,
                // while setting the same non-zero value twice raises twice.
                if (this.step_difference != value)
                {
                    this.step_difference = value;
                    if (this.StatusChanged != null)
                        this.StatusChanged(this.source_task, this.TaskStatusEventArgs);
                    // The reset runs after all handlers have returned.
                    this.step_difference = 0;                    
                }
            }
        }

        public bool ProgressUsed
        {
            get { return this.progress_max != 0; }
        }

        /// <summary>
        /// Progress goes in only when a maximum is set. The description is always passed, though
        /// ToString on the args shows it only for errors.
        /// </summary>
        private TaskStatusEventArgs TaskStatusEventArgs
        {
            get
            {
                TaskStatusEventArgs sa = null;

                
                if (this.ProgressUsed)
                    sa = new TaskStatusEventArgs(this.source_task, this.status, this.progress, this.description);                
                else
                    sa = new TaskStatusEventArgs(this.source_task, this.status, this.description);

                sa.StepDifference = this.step_difference;

                return sa;
            }
        }
    }
}
