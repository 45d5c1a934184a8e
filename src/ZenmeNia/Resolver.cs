using System;
using System.Threading;
using FacadeDeaClient.ServiceReference_FacadeDea;

namespace ZenmeNia
{
    /// <summary>
    /// The loop that SendResolver and RecipientResolver share: a pass on the current settings,
    /// its result shown on the resolver's display line and logged, then a 10 s wait on the token.
    /// </summary>
    public abstract class Resolver<TItem> where TItem : class
    {
        protected readonly IDealerService client;
        protected readonly Guid connectionPointUid;
        protected readonly CancellationToken token;
        readonly Display display;
        volatile bool notUsed;
        protected volatile TItem item;
        protected string lastFile;

        public bool Stopped { get; private set; }

        protected Resolver(IDealerService client, Guid connectionPointUid, Display display, CancellationToken token)
        {
            this.client = client;
            this.connectionPointUid = connectionPointUid;
            this.display = display;
            this.token = token;
        }

        protected abstract string PipeCode { get; }

        /// <summary>
        /// One pass on the current settings, giving a SendFileError or a SaveReturnCode.
        /// </summary>
        protected abstract Enum Pass();

        protected void Start(TItem first)
        {
            item = first;
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The new settings are taken by the next pass.
        /// </summary>
        public void UpdateFrom(TItem next)
        {
            item = next;
        }

        /// <summary>
        /// The loop ends after its pass.
        /// </summary>
        public void NotUsed()
        {
            notUsed = true;
        }

        public void RemoveDisplay()
        {
            display.RemoveLine(this);
        }

        void Loop()
        {
            try
            {
                while (!token.IsCancellationRequested && !notUsed)
                {
                    try
                    {
                        var code = Pass();
                        int number = Convert.ToInt32(code);
                        string result = $"{PipeCode}: {code} ({number}) {lastFile}";
                        display.SetLine(this, result);
                        if (number > 0)
                            Gurock.SmartInspect.SiAuto.Main.LogWarning(result);
                        else
                            Gurock.SmartInspect.SiAuto.Main.LogMessage(result);
                    }
                    catch (Exception ex)
                    {
                        Gurock.SmartInspect.SiAuto.Main.LogException(PipeCode, ex);
                        display.SetLine(this, $"{PipeCode}: {ex.GetType().Name}: {ex.Message}");
                    }
                    if (notUsed)
                        break;
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                }
            }
            finally
            {
                Stopped = true;
            }
        }

        /// <summary>
        /// Runs one step of a pass; an exception is logged and gives false.
        /// </summary>
        protected bool Try(Action step, string what)
        {
            try
            {
                step();
                return true;
            }
            catch (Exception ex)
            {
                Gurock.SmartInspect.SiAuto.Main.LogException(PipeCode + " " + what, ex);
                return false;
            }
        }
    }
}
