/*
 * Runs a background task while keeping the caller blocked, and shows a modal progress dialog only
 * if the task outlasts a given delay. InvokeAction wraps an action in a task, optionally tying a
 * cancellation source to an abort of the worker thread, hands it to InvokeTask, and then maps the
 * task's failures to application exceptions. InvokeTask starts the task, waits up to the delay,
 * and if the task is still running opens the dialog with the task, progress provider and
 * canceller. After loading, the dialog subscribes to progress messages, moves them to the UI
 * thread to update the bar, message and remaining-time estimate, and closes itself from a
 * continuation when the task ends. The abort button asks for confirmation and, if confirmed,
 * cancels the source and marks the dialog aborted, which InvokeTask turns into a cancellation
 * exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VALVIVEX.Tools.UI;
using VALVIVEX.Tools.UI.Common;
using ERepository.ErrorHandling;
using VALVIVEX.Tools.Exceptions;
using ERepository.Properties;

namespace ERepository.UI
{
    internal class ProgressFrm : Form
    {
        #region Properties
        /// <summary>
        /// Private, so instances come only from InvokeTask, which sets Task, ProgressProvider and
        /// Canceller before showing the dialog.
        /// </summary>
        private ProgressFrm()
        {
            InitializeComponent();
        }

        private Task _task;
        [DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Task Task
        {
            get { return _task; }
            set 
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                _task = value;
            }
        }

        /// <summary>
        /// The abort button is enabled only while a canceller is set, so the confirmation path in
        /// OnClosing has a source to cancel.
        /// </summary>
        private CancellationTokenSource _canceller;
        [DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CancellationTokenSource Canceller
        {
            get { return _canceller; }
            set 
            { 
                _canceller = value;
                btnAbort.Enabled = value != null;
            }
        }

        [DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Aborted { get; set; }

        [DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool TaskIsFinished { get; set; }

        /// <summary>
        /// With no provider the bar stays in marquee style, because no percentages will ever
        /// arrive.
        /// </summary>
        private IProgressProvider _progressProvider = null;
        [DefaultValue(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IProgressProvider ProgressProvider
        {
            get { return _progressProvider; }
            set 
            { 
                _progressProvider = value;
                progressBar.Style = value == null
                    ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            }
        }
        #endregion

        #region Members
        /// <summary>
        /// BeginInvoke queues the action without blocking the calling thread. On the UI thread the
        /// action runs at once.
        /// </summary>
        private void SafeCall(MethodInvoker action)
        {
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>
        /// Baseline for the time estimate: when the first percentage arrived and what it was. Null
        /// means no baseline, so the next available percentage starts a new one.
        /// </summary>
        DateTime? _firstProgressTime = null;
        int _firstProgressValue = 0;
        /// <summary>
        /// Progress messages may be raised off the UI thread, so the update is routed through
        /// SafeCall before any control is touched.
        /// </summary>
        private void ProgressProvider_ProgressMessage(object sender, ProgressMessageEventArgs e)
        {
            this.SafeCall(() =>
            {
                this.RefreshProgress(sender, e);
            });
        }

        private void RefreshProgress(object sender, ProgressMessageEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Message))
                lblMessage.Text = e.Message;
           
            if (e.ProgressAvailable)
            {
                progressBar.Style = ProgressBarStyle.Continuous;
                // Out-of-range reports are clamped so the bar never throws: 130 becomes 100 and -5
                // becomes 0.
                int percent = Math.Max(0, Math.Min(100, e.ProgressPercent));
                // The first percentage only records the baseline; an estimate needs at least two
                // points in time.
                if (_firstProgressTime == null)
                {
                    _firstProgressTime = DateTime.UtcNow;
                    _firstProgressValue = progressBar.Value = percent;
                }
                else if(progressBar.Value != percent) 
                {
                    progressBar.Value = percent;

                    //výpočet odhadu času
                    TimeSpan diffTime = DateTime.UtcNow - _firstProgressTime.Value;
                    // Overflow in the tick arithmetic raises OverflowException instead of wrapping
                    // into a wrong estimate.
                    checked
                    {
                        int diffProgress = progressBar.Value - _firstProgressValue;
                        if (diffTime > TimeSpan.Zero && diffProgress > 0)
                        {
                            // Estimate = ticks per percent point since the first report × (100 −
                            // current percent). Example: 20 points in 20 s gives 1 s per point, so
                            // at 70 % that is 30 × 1 s = 30 s.
                            long remainingTicks = (100 - progressBar.Value) * (diffTime.Ticks / diffProgress);
                            //zaokrouhlení na sekundy
                            remainingTicks = TimeSpan.TicksPerSecond * (remainingTicks / TimeSpan.TicksPerSecond + Math.Sign(remainingTicks % TimeSpan.TicksPerSecond));
                            // The ticks were rounded up to whole seconds, because a non-zero
                            // remainder adds one through Math.Sign: 12.3 s becomes 13 s, while
                            // exactly 30 s stays 30 s.
                            TimeSpan remainingTime = TimeSpan.FromTicks(remainingTicks);
                            lblTimeRemaining.Text = String.Format(Resources.TIME_REMAINING_EST_0, remainingTime);
                        }
                        else
                            lblTimeRemaining.Text = String.Empty;
                    }
                }
            }
            else
            {
                // Unknown progress drops the baseline, so the next estimate is measured from the
                // next available percentage.
                progressBar.Style = ProgressBarStyle.Marquee;
                lblTimeRemaining.Text = string.Empty;
                _firstProgressTime = null;
            }
        }

        /// <summary>
        /// Called from the task continuation on a pool thread. It sets TaskIsFinished before Close,
        /// so OnClosing can tell that nothing is left to abort.
        /// </summary>
        private void OnTaskFinished()
        {
            SafeCall(()=>
                {
                    this.TaskIsFinished = true;
                    this.Close();
                });
        }

        /// <summary>
        /// Close does not end the dialog here: OnClosing sees the Abort result, cancels the close
        /// and asks for confirmation. The button is also the form's CancelButton, so Escape takes
        /// the same path.
        /// </summary>
        private void btnAbort_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Abort;
            this.Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // AfterLoad is queued so that it runs after loading completes, when the dialog is
            // already in its modal loop and Close can end it.
            if(!DesignMode)
                this.BeginInvoke(new MethodInvoker(AfterLoad));
        }
        protected virtual void AfterLoad()
        {
            // The continuation is attached before the completion check, so a task that finishes in
            // between still closes the dialog.
            if(Task == null)
                throw new InvalidOperationException("Task is null");
            //nastavení události po dokončení tasku
            Task.ContinueWith(T=> 
                {
                    OnTaskFinished();
                });
            //zpravody
            if (ProgressProvider != null)
                ProgressProvider.ProgressMessage += ProgressProvider_ProgressMessage;

            if (TaskIsFinished || Task.IsCompleted)
            {
                DialogResult = DialogResult.OK;
                Close();//task skončil
            }
        }

        /// <summary>
        /// Ask user whether he wants to abort the task if clicked on 'Abort'
        /// </summary>
        /// <param name="e">closing arguments</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!e.Cancel) //e.Cancel = true, jestliže preventivně zavíráme dialog s Abort a pytláme uživatele jestliže opravdu chce abortovat
            {
                // The close is cancelled and DialogResult reset to OK first, so a later Close from
                // OnTaskFinished passes through without a second question. The default button is
                // Cancel, so pressing Enter keeps the task running.
                if (DialogResult == System.Windows.Forms.DialogResult.Abort)
                {
                    e.Cancel = true;
                    DialogResult = DialogResult.OK;
                    System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show(
                        this,
                        Resources.SURE_WANT_ABORT_COPYING_QUESTION,
                        Resources.WARNING,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2
                            );
                    // The task may have ended while the question box was open; the close is then
                    // allowed to go on.
                    if (this.TaskIsFinished) //task already finished, nothing left to abort
                        e.Cancel = false;
                    else if (answer == System.Windows.Forms.DialogResult.OK)
                    {
                        // After cancelling, the dialog stays open until the task ends and
                        // OnTaskFinished closes it. Aborted is read by InvokeTask after ShowDialog
                        // returns.
                        this.Aborted = true;
                        btnAbort.Enabled = false;
                        Canceller.Cancel();
                    }
                }
            }
        }
        #endregion
        
        #region Static methods
        /// <summary>
        /// Depth-first search through AggregateException inner lists and InnerException chains,
        /// returning the first match and null for null input. Example: an aggregate holding an
        /// IOException whose inner exception is a UserException returns that UserException.
        /// </summary>
        private static T GetException<T>(Exception ex)
            where T : Exception
        {
            T res = null;
            AggregateException aggEx = ex as AggregateException;
            if (aggEx != null)
            {
                for (int i = 0; i < aggEx.InnerExceptions.Count && res == null; i++)
                    res = GetException<T>(aggEx.InnerExceptions[i]);
            }
            else if (ex != null)
            {
                res = ex as T;
                if (res == null)
                    res = GetException<T>(ex.InnerException);
            }
            return res;
        }
        private static bool ContainsException<T>(Exception ex)
            where T : Exception
        {
            return GetException<T>(ex) != null;
        }
        /// <summary>
        /// Spustí dlouhotrvající přenos souboru na pozadí. Pokud ale doběhne do (uiShowDelay) ms, uživatel
        /// nevidí žádný dialog - počká blokuje se.
        /// </summary>
        /// <param name="dlgOwner">Parent of the waiting dialog</param>
        /// <param name="task">Task to wait for</param>
        /// <param name="uiShowDelay">doba prodlevy před zobrazením UI dialogu</param>
        public static void InvokeTask(IWin32Window dlgOwner, Task task, IProgressProvider progressProvider, TimeSpan uiShowDelay, CancellationTokenSource canceller)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            // A delay of -1 ms or one too large for Task.Wait means waiting with no dialog;
            // anything below -1 is rejected.
            long uiShowDelayInstantMillis = (long)uiShowDelay.TotalMilliseconds;
            if (uiShowDelayInstantMillis < -1)
                throw new ArgumentOutOfRangeException("uiShowDelay", uiShowDelay, "UI show delay must be >= 0");
            if (uiShowDelayInstantMillis >= int.MaxValue || uiShowDelayInstantMillis == -1)
                uiShowDelay = TimeSpan.FromMilliseconds(uiShowDelayInstantMillis = -1); //=Timeout.Infinite

            // Only unstarted tasks are started; a task that is already running is waited on as it
            // is.
            if (task.Status == TaskStatus.Created)
                task.Start();

            if (uiShowDelayInstantMillis == -1)
                task.Wait(); //jednoduše čekáme
            else
            {
                // Returns false on timeout, but a task that faults or is cancelled within the
                // delay makes this throw an AggregateException, which InvokeAction handles.
                task.Wait(uiShowDelay);
                if (!task.IsCompleted)
                {
                    using (ProgressFrm dlg = new ProgressFrm())//pokud task neskončil v dané době, vyhodí dialog
                    {
                        dlg.Task = task;
                        dlg.ProgressProvider = progressProvider;
                        dlg.Canceller = canceller;
                        if (!task.IsCompleted)//doběhl-li task než se dialog zavolá, nevyvolávej dialog (jinak by byl "dialog modal loop","task zombie")
                        {
                            dlg.ShowDialog(dlgOwner);
                            // Becomes a user-cancelled error no matter how the task itself ended.
                            if (dlg.Aborted)
                                throw new UserERepositoryException(ErrorCodes.OperationCancelledByUser, Resources.OPERATION_CANCELLED_BY_USER);
                        }
                    }
                }
            }
        }

        public static void InvokeAction(IWin32Window dlgOwner, Action action, IProgressProvider progressProvider, TimeSpan uiShowDelay, bool allowAbort)
        {
            Task task = null;
            try
            {
                if (allowAbort)
                { //pokud uživatel vidí UI((>=uiShowDelay), může to přerušit
                    using (var canceller = new CancellationTokenSource())  //required by task and UI dialog
                    {
                        task = new Task(() =>//operace v separátním vlákně = zpravodajské (podle potřeby)
                        {
                            // Thread.CurrentThread is evaluated inside the task, so the
                            // registration is bound to the worker thread, and Cancel from the
                            // dialog aborts that thread, not the UI thread.
                            CancellationTokenRegistration ctr = canceller.Token.Register(
                                Thread.CurrentThread.Abort);
                            try
                            {
                                action();
                            }
                            finally //uvolnění vazby na kontrolu vlastní niti
                            {
                                // Removing the registration stops a later Cancel from aborting the
                                // pool thread after it has moved on to other work.
                                ctr.Dispose();
                            }
                        });
                        ProgressFrm.InvokeTask(dlgOwner, task, progressProvider, uiShowDelay, canceller);
                    }
                }
                else
                {
                    task = new Task(action);
                    ProgressFrm.InvokeTask(dlgOwner, task, progressProvider, uiShowDelay, null);
                }

                // Waiting again turns any fault into an AggregateException for the catch below,
                // which maps it to one exception.
                task.Wait(); //pokud je katastrofa odhozena v Tasku, tady by mela dopadnout
                AggregateException ex = task.Exception;
                if (ex != null)
                    throw ex;
            }
            catch (AggregateException ex)
            {
                // Order matters: an abort or interrupt anywhere in the tree is reported as user
                // cancellation before any other inner exception is considered.
                if (ContainsException<ThreadAbortException>(ex) || ContainsException<ThreadInterruptedException>(ex))
                    throw new UserERepositoryException(ErrorCodes.OperationCancelledByUser, Resources.OPERATION_CANCELLED_BY_USER);
                UserException userEx = GetException<UserException>(ex);
                if (userEx != null)
                    throw userEx;
                ERepositoryException erEx = GetException<ERepositoryException>(ex);
                if (erEx != null)
                    throw erEx;
                // A lone FaultException is rethrown unwrapped, so callers can catch the service
                // fault type directly.
                if (ex.InnerExceptions.Count == 1 && ex.InnerException is FaultException)
					throw ex.InnerException;
                throw;
            }
            finally
            {
                // Task.Dispose throws on a task that has not completed; the error is only traced,
                // so it cannot replace the exception already propagating.
                if (task != null)
                {
                    try
                    {
                        task.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                    }
                }
            }
        }
        #endregion

        #region Protected methods
        protected override void Dispose(bool disposing)
        {
            // The provider outlives the dialog, so its handler is removed; otherwise the next job
            // would report progress to this disposed form.
            if (disposing && ProgressProvider != null)
                ProgressProvider.ProgressMessage -= ProgressProvider_ProgressMessage;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.btnAbort = new System.Windows.Forms.Button();
            this.lblTimeRemaining = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblMessage.Location = new System.Drawing.Point(0, 0);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.lblMessage.Size = new System.Drawing.Size(624, 33);
            this.lblMessage.TabIndex = 0;
            this.lblMessage.Text = "Probíhá kopírování dat.";
            this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // progressBar
            // 
            this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar.Location = new System.Drawing.Point(12, 35);
            this.progressBar.MarqueeAnimationSpeed = 10;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(600, 23);
            this.progressBar.Step = 1;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 1;
            // 
            // btnAbort
            // 
            this.btnAbort.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnAbort.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.btnAbort.Location = new System.Drawing.Point(267, 70);
            this.btnAbort.Name = "btnAbort";
            this.btnAbort.Size = new System.Drawing.Size(90, 30);
            this.btnAbort.TabIndex = 2;
            this.btnAbort.Text = "&Přerušit";
            this.btnAbort.UseVisualStyleBackColor = true;
            this.btnAbort.Click += new System.EventHandler(this.btnAbort_Click);
            // 
            // lblTimeRemaining
            // 
            this.lblTimeRemaining.AutoSize = true;
            this.lblTimeRemaining.Location = new System.Drawing.Point(0, 70);
            this.lblTimeRemaining.Name = "lblTimeRemaining";
            this.lblTimeRemaining.Padding = new System.Windows.Forms.Padding(12, 0, 0, 0);
            this.lblTimeRemaining.Size = new System.Drawing.Size(12, 13);
            this.lblTimeRemaining.TabIndex = 3;
            // 
            // ProgressFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnAbort;
            this.ClientSize = new System.Drawing.Size(624, 111);
            this.ControlBox = false;
            this.Controls.Add(this.lblTimeRemaining);
            this.Controls.Add(this.btnAbort);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProgressFrm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Kopírování...";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label lblMessage;
        /// <summary>
        /// Marquee when no provider is set or progress is unavailable, continuous while percentages
        /// arrive.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Button btnAbort;
        /// <summary>
        /// Holds the rounded estimate; emptied whenever progress becomes unknown or no elapsed time
        /// or progress exists to divide by.
        /// </summary>
        private System.Windows.Forms.Label lblTimeRemaining;
    }
}
