/*
 * Extends the RealTek TBT updater with a second PD target and a scalar step, both driven through a
 * RealTekZallaroTool instance. FWUpdate runs its stages in a fixed order: PD/DMC/GR through the
 * inherited UpdateTBT, then PD2, then scalar. A failed stage fires WarningCallback and ends the
 * run. Prepare, GetVendorPDVersion, SetHasNewPD and WindowClose act on the base part first and
 * then forward to the tool, so both halves share one PD flag and one lifecycle.
 */
using System.Threading.Tasks;
using ValleTo.helper;
using ValleTo.model;

namespace ValleTo.update
{
    internal class RealTekTBTGen2 : RealTekTBT
    {
        RealTekZallaroTool RtkGen2;

        public RealTekTBTGen2(MainWindow w) : base(w)
        {
            RtkGen2 = new RealTekZallaroTool(w);
        }

        public void SetServerVersionPD2(string version)
        {
            RtkGen2.SetServerVersionPD2(version);
        }

        public override async Task FWUpdate()
        {
            bool ret = false;
            TskCBHelper.PrgsBase = 0;

            //PD DMC GR
            if (HasNewPD || HasNewDMC || HasNewGR)
            {
                // The progress proportion is 0.1 while UpdateTBT runs and is set back to 1.0
                // before the fixed reports of 10 and 20 below.
                TskCBHelper.PrgsPropotion = 0.1f;
                ret = await UpdateTBT();
                if (ret == false)
                {
                    WarningCallback?.Invoke();
                    return;
                }
            }

            TskCBHelper.PrgsPropotion = 1.0f; 
            TskCBHelper.IPrgs.Report(10);
            //PD2
            if (RtkGen2.HasNewPD2)
            {
                // The flag string is passed to the tool as it stands; the PD2 stage runs only when
                // the tool itself reports a new PD2.
                ret = await RtkGen2.UpdateCmd(" -p2 -20");
                if (ret == false)
                {
                    WarningCallback?.Invoke();
                    return;
                }
            }
            
            TskCBHelper.IPrgs.Report(20);
            //Scalar
            if (HasNewScalar)
                ret = await RtkGen2.UpdateCmd(" -s");
            // ret holds the result of the last stage that ran. Without a scalar update, the PD2 or
            // TBT result decides. If no stage ran at all, ret is still false and WarningCallback
            // is invoked.
            if (ret == false)
                WarningCallback?.Invoke();
            else
                UpdateSuccessCallback?.Invoke();
        }

        public override bool Prepare()
        {
            // Short-circuits: the tool is prepared only after the base part succeeds, and any
            // false result stops preparation.
            if (!base.Prepare())
                return false;
            if (!RtkGen2.Prepare())
                return false;
            return true;
        }

        public override async Task GetVendorPDVersion()
        {
            await base.GetVendorPDVersion();
            await RtkGen2.GetVendorPDVersion();
        }

        public override void SetHasNewPD(bool hasNew)
        {
            base.SetHasNewPD(hasNew);
            // The same flag goes to the tool, so one call governs PD in both parts.
            RtkGen2.SetHasNewPD(hasNew);
        }

        public override bool CanUpdate()
        {
            // Adds the tool's PD2 flag and the DMC and GR flags to the base rule, so any single
            // pending target makes an update possible.
            return HasNewPD || HasNewDMC || HasNewGR || RtkGen2.HasNewPD2 || HasNewScalar;
        }

        public override void WindowClose()
        {
            // Stops the base part's process before closing the tool.
            KillProcess(process);
            if (RtkGen2 != null) 
            {
                RtkGen2.WindowClose();
            }
        }
    }
}
