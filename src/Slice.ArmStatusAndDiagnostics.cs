/*
 * Polls the device's arm and trigger state, reads and clears its auto-arm state, sends the switch
 * commands for low power, start-record and trigger, and sets up and runs per-channel diagnostics.
 * Each public action wraps the caller's callback and user data in a SliceServiceAsyncInfo, or in a
 * packet that carries one, and hands a worker method to LaunchAsyncWorker. The worker runs device
 * commands one after another with SyncExecute and reports through Success, Cancel or Error.
 * Results go into shared members: DASArmStatus, straightFailures, AutoArmed, AutoArmStatus,
 * ConfigureHasBeenRun and ChannelDiagnosticsResults. The diagnostics code reads its channel list
 * from ChannelDiagnostics.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Connection;
using System.Net.Sockets;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Utility;
using RALMEDEX.Utilities.Logging;
using System.Security.Policy;
using RALMEDEX.DASLib.Service;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using System.ComponentModel.Design;
using System.Runtime.ConstrainedExecution;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;

namespace RALMEDEX.DASLib.Service
{
  public partial class Slice<T> : Communication<T>,
       IDASCommunication,
       IConfiguration,
       IDiagnos,
       ITriggerCheck,
       IRealTime,
       IArmStatus,
       IDownload,
       IInformation,
       IAutoArmStatus,
       IAutoArmed,
       IRangeBandwidthLimited,
       ITimeSynchronization,

       IConfigurationActions,
       IDiagnosticsActions,
       ITriggerCheckActions,
       IRealTimeActions,
       IArmActions,
       IDownloadActions

       where T : IConnection, new()
  {
    #region GetArmStatus

    /// <summary>
    /// Holds the service lock while querying and stores the built ArmStatus in DASArmStatus. The
    /// Locked flag lets the success path, each catch block and the finally block share one release.
    /// Whichever of them runs first calls Release and clears the flag, so the later checks skip it.
    /// </summary>
    protected virtual void AsyncGetArmStatus(object asyncInfo)
    {
      GetArmStatusPacket arg = asyncInfo as GetArmStatusPacket;
      SliceServiceAsyncInfo info = arg.Info;
      // Sample-rate threshold for the older voltage read further down. That read runs only while
      // not recording and while SampleRate is below this value.
      double InputVoltageCutoff = arg.InputVoltageCutoff;
      bool Locked = false;
      try
      {
        Lock();
        Locked = true;

        // The same query is built again further down if the first result looks doubtful.
        QueryArmAndTriggerStatus cmd = new QueryArmAndTriggerStatus(this, 8000);

        cmd.SyncExecute();
        ArmStatus armstatus = new ArmStatus();
        armstatus.IsRearming = false;
        armstatus.IsArmed = cmd.IsArmed;
        armstatus.IsInRealtime = cmd.IsInRealtime;
        if (cmd.IsArmed)
        {
          armstatus.IsFaulted = cmd.IsFaulted;
          armstatus.IsRecording = cmd.IsRecording;
          armstatus.IsTriggered = cmd.IsTriggered;
          armstatus.TotalSamples = cmd.TotalSamples;
          armstatus.CurrentSample = cmd.CurrentSample;
          armstatus.SampleRate = cmd.EventSampleRate;
          // Worked example: TotalSamples 100000, CurrentSample 40000 and EventSampleRate 10000
          // give (60000) / 10000 = 6.0 seconds left.
          armstatus.TimeRemainingSeconds = (double)(cmd.TotalSamples - cmd.CurrentSample) / cmd.EventSampleRate;
          armstatus.EventNumber = cmd.EventNumber;
          armstatus.RecordingMode = Convert.ToInt32(cmd.ArmMode);
          if (IsCommandSupported(Commands.GetLiveData))
          {
            // The device reports volts and ArmStatus holds millivolts, so 12.5 V becomes 12500. A
            // backup reading below 4 V is not copied, so BatteryMilliVolts keeps the value a new
            // ArmStatus starts with.
            armstatus.InputMilliVolts = (double)(cmd.InputVoltage * 1000f);
            if (cmd.BackupVoltage >= 4f)
            {
              armstatus.BatteryMilliVolts = (double)(cmd.BackupVoltage * 1000f);
            }
          }
        }
        else
        {
          // When not armed, the three flags are read from switches 14, 11 and 10 with separate
          // queries. All sample and event fields are zeroed.
          armstatus.IsFaulted = GetFaultedFlag();
          armstatus.IsRecording = GetRecordingFlag();
          armstatus.IsTriggered = GetTriggeredFlag();
          armstatus.TotalSamples = 0;
          armstatus.CurrentSample = 0;
          armstatus.SampleRate = 0;
          armstatus.TimeRemainingSeconds = 0;
          armstatus.RecordingMode = 0;
          armstatus.EventNumber = 0;
        }

        // While diagnostics, a flash clear or arming is in progress, the status is reported as
        // armed with IsRearming set, even if cmd.IsArmed was false.
        if (cmd.IsDiagnostics
          || cmd.IsFlashClear
          || cmd.IsArming
           )
        {
          armstatus.IsArmed = true;
          armstatus.IsRearming = true;
        }

        // Used when GetLiveData is not supported. In the not-armed branch SampleRate is 0, so any
        // positive cutoff lets this read run.
        if (!IsCommandSupported(Commands.GetLiveData))
        {
          //old way of getting voltage
          if (!armstatus.IsRecording &&
            armstatus.SampleRate < InputVoltageCutoff)
          {
            SLICEBaseInputReader reader = new SLICEBaseInputReader(this);
            armstatus.InputMilliVolts = reader.InputMilliVolts;
            // Without DASInfo, or when it reports no battery, BatteryMilliVolts is set to null.
            // This null also skips the battery re-check below.
            if ((DASInfo != null) && DASInfo.HasBattery)
            {
              armstatus.BatteryMilliVolts = reader.DirectBackupMilliVolts;
            }
            else
            {
              armstatus.BatteryMilliVolts = null;
            }
          }
        }

        // last check...if we think the DAS is armed and battery voltage 
        // is low, the result might be bogus.  Lets do the GetArmstatus
        // one more time and see what the result is.
        if (armstatus.IsArmed)
        {
          if (armstatus.BatteryMilliVolts != null)
          {
            // A second query is sent only when armed and the battery reading is present and below
            // 200 mV. Only IsArmed is refreshed from it; every other field keeps the first query's
            // values.
            if (armstatus.BatteryMilliVolts < 200)
            {
              cmd = new QueryArmAndTriggerStatus(this, 8000);
              cmd.SyncExecute();
              armstatus.IsArmed = cmd.IsArmed;
            }
          }
        }

        DASArmStatus = armstatus;
        // Resetting here makes PERMITTED_FAILURES a limit on consecutive failures, not on total
        // failures.
        straightFailures = 0;

        if (Locked)
        {
          Locked = false;
          Release();
        }
        info.Success();
      }
      catch (CanceledException)
      {
        if (Locked)
        {
          Locked = false;
          Release();
        }
        info.Cancel();
      }
      catch (CommandException ex)
      {
        // The lock is released before the failure is counted.
        if (Locked)
        {
          Release();
          Locked = false;
        }

        // Command failures are counted until a poll succeeds; up to PERMITTED_FAILURES in a row
        // are reported as success with a placeholder status so a single bad poll does not surface
        // as an error.
        straightFailures++;
        if (straightFailures > PERMITTED_FAILURES)
        {
          // something is up
          APILogger.Log("GetArmStatus error - has failed ", straightFailures, " times, giving up", ex);
          // straightFailures is not reset on this path, so each later failure also reports Error
          // until a poll succeeds.
          info.Error(ex.Message, ex);
        }
        else
        {
          // Placeholder status: armed and rearming, not recording, recording mode 0, no input
          // voltage, CurrentSample 0 and EventNumber int.MaxValue. It replaces whatever
          // DASArmStatus held before.
          DASArmStatus = new ArmStatus();
          DASArmStatus.IsRecording = false;
          DASArmStatus.IsArmed = true;
          DASArmStatus.IsRearming = true;
          DASArmStatus.RecordingMode = 0;
          DASArmStatus.InputMilliVolts = null;
          DASArmStatus.EventNumber = int.MaxValue;
          DASArmStatus.CurrentSample = 0;

          info.Success();
          APILogger.Log("GetArmStatus error", ex);
        }
      }
      catch (Exception ex)
      {
        if (Locked)
        {
          Locked = false;
          Release();
        }
        info.Error(ex.Message, ex);
      }
      finally
      {
        if (Locked)
        {
          Locked = false;
          Release();
        }
      }
    }

    /// <summary>
    /// Reads the Trigger system attribute of device 0 and sets AutoArmed and AutoArmStatus from it.
    /// A value of 2 fetches LastRecording as the status, writes Trigger back to 0 and sets
    /// AutoArmed false. A value of 1 sets AutoArmed true with Success. Any other value sets
    /// AutoArmed false with Success. If QuerySystemAttributes is unsupported, AutoArmStatus becomes
    /// CommandNotSupported and AutoArmed is left unchanged.
    /// </summary>
    protected void GetAutoArmStatus()
    {
      if (IsCommandSupported(Commands.QuerySystemAttributes))
      {
        QuerySystemAttribute cmd = new QuerySystemAttribute(this, 120000);
        cmd.Key = AttributeTypes.SystemAttributes.Trigger;
        cmd.DeviceID = 0; //PC
        cmd.SyncExecute();
        if ((byte)cmd.Value == 2)
        {
          QuerySystemAttribute cmd2 = new QuerySystemAttribute(this, 120000);
          cmd2.DeviceID = 0; //PC
          cmd2.Key = AttributeTypes.SystemAttributes.LastRecording;
          cmd2.SyncExecute();
          // The LastRecording value is cast straight to CommandStatus, so the device's numbers
          // must match that enum's values.
          ushort lastrecordingstatus = (ushort)cmd2.Value;
          AutoArmStatus = (CommandPacketBase.CommandStatus)lastrecordingstatus;

          SetSystemAttribute cmd3 = new SetSystemAttribute(this, 120000);
          cmd3.DeviceID = 0; //PC
          // Writing 0 means a later call falls through to the final branch, unless the device sets
          // Trigger again.
          cmd3.SetValue(AttributeTypes.SystemAttributes.Trigger, (byte)0, true);
          cmd3.SyncExecute();

          AutoArmed = false;
          return;
        }
        else if ((byte)cmd.Value == 1)
        {
          // an autoarm probably took place while we were inspecting
          AutoArmed = true;
          AutoArmStatus = CommandPacketBase.CommandStatus.Success;
          return;
        }
        AutoArmed = false;

        AutoArmStatus = CommandPacketBase.CommandStatus.Success;
        return;
      }
      AutoArmStatus = CommandPacketBase.CommandStatus.CommandNotSupported;
    }

    /// <summary>
    /// There is no separate CanceledException branch, so a cancellation inside GetAutoArmStatus is
    /// reported as an Error with the fixed message.
    /// </summary>
    private void AsyncGetAutoArmStatus(object asyncInfo)
    {
      SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;

      try
      {
        GetAutoArmStatus();
        info.Success();
      }
      catch (Exception ex)
      {
        info.Error("Problem querying auto arm status", ex);
      }
    }

    /// <summary>
    /// Switch 14 counts as set only when Setting is exactly 1; any other value returns false.
    /// </summary>
    protected bool GetFaultedFlag()
    {
      QuerySwitchImmediate queryswitch = new QuerySwitchImmediate(this);
      queryswitch.Switch = 14;
      queryswitch.SyncExecute();
      return queryswitch.Setting == 1;
    }

    /// <summary>
    /// Switch 11 is the same switch that AsyncStartRecord sets to 1.
    /// </summary>
    protected bool GetRecordingFlag()
    {
      QuerySwitchImmediate queryswitch = new QuerySwitchImmediate(this);
      queryswitch.Switch = 11;
      queryswitch.SyncExecute();
      return queryswitch.Setting == 1;
    }

    /// <summary>
    /// Switch 10 is the same switch that AsyncTrigger sets to 1.
    /// </summary>
    protected bool GetTriggeredFlag()
    {
      QuerySwitchImmediate queryswitch = new QuerySwitchImmediate(this);
      queryswitch.Switch = 10;
      queryswitch.SyncExecute();
      return queryswitch.Setting == 1;
    }
    #endregion

    #region IArmActions Members

    void IArmActions.EnterLowPowerMode(ServiceCallback callback, object userData)
    {
      SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
      LaunchAsyncWorker("Slice.EnterLowPowerMode", AsyncEnterLowPowerMode, info);
    }

    /// <summary>
    /// Sends the power-supply disable to each module, using the module's array position plus one as
    /// its device ID (index 0 → device 1). A failure on one module is only logged, so the rest are
    /// still tried and Success is still reported. With no DASInfo or no Modules, nothing is sent
    /// and the call succeeds.
    /// </summary>
    protected virtual void AsyncEnterLowPowerMode(object asyncInfo)
    {
      SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
      try
      {
        //let's turn off the power supply
        if ((DASInfo != null) && (DASInfo.Modules != null))
        {
          for (int i = 0; i < DASInfo.Modules.Length; i++)
          {
            try
            {
              DisablePowerSupply(DASInfo.Modules[i].TypeOfModule, (byte)(i + 1));
            }
            catch (Exception ex)
            {
              APILogger.Log("problem disabling power supply", ex);
            }
          }
        }
        info.Success();
      }
      catch (CanceledException)
      {
        info.Cancel();
      }
      catch (Exception ex)
      {
        info.Error(ex.Message, ex);
      }
    }

    /// <summary>
    /// IEPE modules use switch 3 and all other module types use switch 5. Both are written with
    /// Setting 0 in device group 0.
    /// </summary>
    protected void DisablePowerSupply(InfoResult.Module.ModuleType moduleType, byte DeviceID)
    {
      SetSwitchImmediate cmd = new SetSwitchImmediate(this, 10000);
      if (moduleType == InfoResult.Module.ModuleType.SLICEIEPE)
      {
        //Power Supply disable command sent
        cmd.Switch = 3;
      }
      else
      {
        // Power Supply switch negative disable command sent
        cmd.Switch = 5;

      }
      cmd.Setting = 0;
      cmd.DeviceGroup = 0;
      cmd.DeviceID = DeviceID;
      cmd.SyncExecute();
    }
    /// <summary>
    /// Runs on a worker: sets switch 11, the recording switch that GetRecordingFlag reads, to 1 on
    /// device 0.
    /// </summary>
    void IArmActions.StartRecord(ServiceCallback callback, object userData)
    {
      SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
      LaunchAsyncWorker("Slice.StartRecord", AsyncStartRecord, info);
    }

    private void AsyncStartRecord(object asyncInfo)
    {
      SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
      try
      {
        SetSwitchImmediate cmd = new SetSwitchImmediate(this);
        cmd.Switch = 11;
        cmd.Setting = 1;
        cmd.DeviceGroup = 0;
        cmd.DeviceID = 0;
        cmd.SyncExecute();
        info.Success();
      }
      catch (CanceledException)
      {
        info.Cancel();
      }
      catch (Exception ex)
      {
        info.Error(ex.Message, ex);
      }
    }

    /// <summary>
    /// Runs on a worker: sets switch 10, the trigger switch that GetTriggeredFlag reads, to 1 on
    /// device 0.
    /// </summary>
    void IArmActions.Trigger(ServiceCallback callback, object userData)
    {
      SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
      LaunchAsyncWorker("Slice.Trigger", AsyncTrigger, info);
    }

    private void AsyncTrigger(object asyncInfo)
    {
      SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
      try
      {
        SetSwitchImmediate cmd = new SetSwitchImmediate(this);
        cmd.Switch = 10;
        cmd.Setting = 1;
        cmd.DeviceGroup = 0;
        cmd.DeviceID = 0;
        cmd.SyncExecute();
        info.Success();
      }
      catch (CanceledException)
      {
        info.Cancel();
      }
      catch (Exception ex)
      {
        info.Error(ex.Message, ex);
      }
    }
    #endregion

    #region IDiagnosticsActions Members
    /// <summary>
    /// The packet carries the requested rate and anti-alias filter frequency together with the
    /// async info to the worker.
    /// </summary>
    void IDiagnosticsActions.PrepareForDiagnostics(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
    {
      DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
      packet.info = new SliceServiceAsyncInfo(callback, userData);
      packet.DiagnosticsSampleRateHz = DiagnosticsSampleRateHz;
      packet.DiagnosticsAAFilterFrequencyHz = DiagnosticsAAFilterFrequencyHz;
      LaunchAsyncWorker("Slice.PrepareForDiagnostics",
          AsyncPrepareForDiagnostics, packet);
    }
    
    /// <summary>
    /// Order: sample rate, then AAF, then PrepareForDiagnostics. A failing command jumps to the
    /// catch, so later steps are not sent.
    /// </summary>
    private void AsyncPrepareForDiagnostics(object asyncInfo)
    {
      DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;

      try
      {
        //set rate
        SetArmAttribute cmd = new SetArmAttribute(this);
        cmd.SetValue(ArmAndEventAttributes.SpecifySampleRate, packet.DiagnosticsSampleRateHz, true);
        cmd.SyncExecute();

        SetArmAttribute cmd1 = new SetArmAttribute(this);
        cmd1.SetValue(ArmAndEventAttributes.SpecifyAAF, packet.DiagnosticsAAFilterFrequencyHz, true);
        cmd1.SyncExecute();
        new PrepareForDiagnostics(this).SyncExecute();

        packet.info.Success();
      }
      catch (CanceledException)
      {
        packet.info.Cancel();
      }
      catch (Exception ex)
      {
        packet.info.Error(ex.Message, ex);
      }
    }

    void IDiagnosticsActions.PrepareForBridgeResistanceMeasurement(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
    {
      DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
      packet.info = new SliceServiceAsyncInfo(callback, userData);
      packet.DiagnosticsSampleRateHz = DiagnosticsSampleRateHz;
      packet.DiagnosticsAAFilterFrequencyHz = DiagnosticsAAFilterFrequencyHz;
      LaunchAsyncWorker("Slice.PrepareForBridgeResistanceMeasurement", AsyncPrepareForBridgeResistanceMeasurement, packet);
    }

    /// <summary>
    /// For each channel diagnostic, finds the owning module and sends a sequence of switch writes
    /// with Setting 1. It then sets the sample rate and AAF, overwrites every channel range with
    /// the bridge-resistance range, and runs PrepareForDiagnostics.
    /// </summary>
    private void AsyncPrepareForBridgeResistanceMeasurement(object asyncInfo)
    {
      DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;

      try
      {
        InfoResult.Module.ModuleType moduleType = 0;
        for (uint i = 0; i < ChannelDiagnostics.Length; i++)
        {

          //get skipdiag switch for correct module. toggle.
          SetSwitchImmediate cmd4 = new SetSwitchImmediate(this);
          cmd4.Setting = 1;
          // Device IDs are 1-based, so the module array is indexed with DeviceID - 1; for example,
          // device 2 is Modules[1].
          cmd4.DeviceID = DASInfo.MapDASChannelNumber2ModuleDeviceID(ChannelDiagnostics[i].DASChannelNumber);//set DeviceID to whatever module the ChannelDiagnostic indexer says it belongs inside of
          if (DASInfo.Modules[cmd4.DeviceID - 1].TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE) //The Module with the Device ID is an IEPE
          {
            //Power Supply disable command sent
            cmd4.Switch = 3;
          }
          else
          {
            // Power Supply switch negative disable command sent
            cmd4.Switch = 5;
          }
          // Traced sequence: IEPE modules get switches 3, 4, 4 and other modules get 5, 6, 4, all
          // with Setting 1. A module with several channels in ChannelDiagnostics receives the
          // sequence once per channel.
          cmd4.SyncExecute();

          moduleType = DASInfo.Modules[cmd4.DeviceID - 1].TypeOfModule;
          if (moduleType == InfoResult.Module.ModuleType.SLICEIEPE)
          {
            //skipdiag on
            cmd4.Switch = 4;
          }
          else
          {
            //skipdiag/range on
            cmd4.Switch = 6;
          }
          cmd4.SyncExecute();
          
          if (moduleType != InfoResult.Module.ModuleType.SLICEIEPE)
          {
            //skipdiag
            cmd4.Switch = 4;
          }
          cmd4.SyncExecute();
          
        }
        
       
        //set AAF, sample rate and start processing
        SetArmAttribute cmd1 = new SetArmAttribute(this);
        cmd1.SetValue(ArmAndEventAttributes.SpecifySampleRate, packet.DiagnosticsSampleRateHz, true);
        cmd1.SyncExecute();

        SetArmAttribute cmd2 = new SetArmAttribute(this);
        cmd2.SetValue(ArmAndEventAttributes.SpecifyAAF, packet.DiagnosticsAAFilterFrequencyHz, true);
        cmd2.SyncExecute();

        
        // Cleared before the channel ranges are overwritten with the bridge-resistance range.
        ConfigureHasBeenRun = false;

        QueryArmAttribute query = new QueryArmAttribute(this);
        query.Key = ArmAndEventAttributes.ChannelArray;
        query.SyncExecute();
        // The current range array is read only for its length. If the value is not a float array,
        // rangeMV is null, the loop throws, and the call reports Error.
        float[] rangeMV = query.Value as float[];
        
        //Bridge Resistance Range is still supposed to be 250mV even lower than the threshold to use the bridge resistance circuit
        for (int i = 0; i < rangeMV.Length; i++)
        {
          rangeMV[i] = BridgeResistanceMeasurementRangeMV;
          
        }

        // Taking the first module's AAF rate throws when ConfigData has no modules. That failure
        // is only logged.
        ConfigAttributes config = new ConfigAttributes(this);
        try
        {
          config.AAFilter = ConfigData.Modules[0].AAFilterRateHz;
        }
        catch (Exception ex)
        {
          APILogger.Log("Failed to set AAF min", ex);
        }

        SetArmAttribute cmd = new SetArmAttribute(this);
        cmd.SetValue(ArmAndEventAttributes.ChannelArray, rangeMV, true);
        cmd.SyncExecute();

        new PrepareForDiagnostics(this).SyncExecute();
        // Blocks the worker for SLICE_MAX_NUMBER_EVENTS milliseconds before reporting success.
        Thread.Sleep(SLICE_MAX_NUMBER_EVENTS);
        
        packet.info.Success();
      }
      catch (CanceledException)
      {
        packet.info.Cancel();
      }
      catch (Exception ex)
      {
        packet.info.Error(ex.Message, ex);
      }

    }

    void IDiagnosticsActions.DiagnosAndGetResults(ServiceCallback callback, object userData)
    {
      SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
      LaunchAsyncWorker("Slice.DiagnosAndGetResults", AsyncDiagnosAndGetResults, info);
    }

    /// <summary>
    /// Builds one result per ChannelDiagnostics entry and passes the array by reference through
    /// eleven steps, each filling more fields. Then it reads base inputs and publishes the array in
    /// ChannelDiagnosticsResults. A null or empty channel list skips every step and publishes null.
    /// </summary>
    private void AsyncDiagnosAndGetResults(object asyncInfo)
    {
      SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
      
      try
      {
        DiagnosticsResult[] results;
        if ((ChannelDiagnostics == null) ||
            (ChannelDiagnostics.Length == 0))
        {
          results = null;
        }
        else
        {
          results = new DiagnosticsResult[ChannelDiagnostics.Length];
          for (int i = 0; i < ChannelDiagnostics.Length; i++)
          {
            results[i] = new DiagnosticsResult();
            results[i].DASChannelNumber = ChannelDiagnostics[i].DASChannelNumber;
            results[i].EventNumber = 0;
          }
        }

        // Progress is the step count over 12, truncated. After step 1 it is (int)(1 / 12.0 × 100)
        // = 8, after step 11 it is 91, and after GetBaseInputs it is 100. With no results, no
        // progress is reported.
        double totalprogress = 12.0;
        int progresstracker = 1;

        if (results != null)
        {
          //handle ADC scale factors for display
          GetScaleFactorMVForChannel(info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          //reset tables for excitation measurements
          FactoryExcitation(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // First measure the excitation via the excitation tap 
          MeasureExcitation(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // measure offset with shunt1 
          MeasureOffset(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // remove offset 
          RemoveOffset(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // Runs after RemoveOffset, so it measures what is left once the offset has been removed.
          MeasureFinalOffset(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // measure noise 
          MeasureNoise(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // measure shuntmV
          PerformShuntCheck(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // measure BridgeResistance
          PerformBridgeResistanceMeasurement(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // Voltage Insertion Check
          PerformVoltageInsertionCheck(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

          // Measure internal Cal signal result and set it into the CalSignal fields
          PerformCalSignalCheck(ChannelDiagnostics, info, ref results);
          info.Progress((int)((progresstracker++) / totalprogress * 100));

        }//this is the end of the 'if results != null' statement 
                                                                      
        // get das input voltages and set any bad diagnostic flags
        GetBaseInputs(info);
        if (results != null)
        {
          info.Progress((int)((progresstracker++) / totalprogress * 100));
        }

        ChannelDiagnosticsResults = results;
        info.Success();
      }
      catch (CanceledException)
      {
        info.Cancel();
      }
      catch (Exception ex)
      {
        //a little hand made serialization hack here to translate
        //a command exception status to a nice message
        if (ex.Data.Contains("Status") &&
            (ex.Data["Status"] is CommandPacketBase.CommandStatus))
        {
          CommandPacketBase.CommandStatus status =
            (CommandPacketBase.CommandStatus)ex.Data["Status"];
          // Only these two overflow statuses get fixed messages; the Error call does not pass the
          // exception. Any other status, or no status in Data, falls through to the generic Error.
          if (status == CommandPacketBase.CommandStatus.ShuntDacBaseInputOverflow)
          {
            info.Error("Shunt DAC output exceeded while running diagnostics on channel.\n  Calibration stopped.");
            return;
          }
          if (status == CommandPacketBase.CommandStatus.CalDacBaseInputOverflow)
          {
            info.Error("Cal DAC output exceeded while running diagnostics on channel.\n  Calibration stopped.");
            return;
          }

        }
        info.Error(
          ex.Message,
          ex);
      }
    }
    


    /// <summary>
    /// The scale-factor array is indexed by each result's DASChannelNumber, not by the result's
    /// position. For example, a result for channel 5 takes scalefactormv[5].
    /// </summary>
    private void GetScaleFactorMVForChannel(SliceServiceAsyncInfo info, ref DiagnosticsResult[] results)
    {
      QueryArmAttribute getscalefactormv = new QueryArmAttribute(this);
      getscalefactormv.Key = ArmAndEventAttributes.ChannelScaleFactorMilliVoltsPerADC;
      getscalefactormv.SyncExecute();
      // The channel scale factors must come back as a float array, as they are read below.
      if (!(getscalefactormv.Value is float[]))
      {
        throw new Exception(
          "DiagnosticsService.GetScaleFactorMVForChannel: Found type " +
          getscalefactormv.DataType);
      }

      float[] scalefactormv = (float[])getscalefactormv.Value;
      foreach (DiagnosticsResult result in results)
      {
        result.ScalefactorMilliVoltsPerADC = scalefactormv[result.DASChannelNumber];
      }
    }

    /// <summary>
    /// Pairs results and ChannelActions by position and takes each expected excitation from the
    /// factory table at the action's channel number. Any failure is caught by the bare catch, which
    /// sets every result's ExpectedExcitationMilliVolts to 0 instead of stopping diagnostics. This
    /// covers a failed query, a non-float value, a missing action or an out-of-range channel, and
    /// because the catch is bare it also covers cancellation.
    /// </summary>
    private void FactoryExcitation(DiagnosticsActions[] ChannelActions, SliceServiceAsyncInfo info, ref DiagnosticsResult[] results)
    {
      QueryArmAttribute getFactoryExcitation = new QueryArmAttribute(this);
      getFactoryExcitation.Key = ArmAndEventAttributes.FactoryExcitation;
      try
      {
        
        getFactoryExcitation.SyncExecute();//this spikes excitation if there is a rebooted module in the mix


        float[] factoryExcitation = getFactoryExcitation.Value as float[];
        if (factoryExcitation == null)
        {
          throw new ApplicationException("no factory excitations");
        }
        for (int i = 0; i < results.Length; i++)
        {
          if (i >= ChannelActions.Length)
          {
            throw new ApplicationException("no corresponding channel action for this result");
          }
          int channelNumber = ChannelActions[i].DASChannelNumber;
          if ((channelNumber < 0) ||
              (channelNumber >= factoryExcitation.Length))
          {
            throw new ApplicationException("result doesn't match a channel action or a factory excitation index");
          }
          results[i].ExpectedExcitationMilliVolts = factoryExcitation[channelNumber];
        }
      }
      catch
      {
        for (int i = 0; i < results.Length; i++)
        {
          results[i].ExpectedExcitationMilliVolts = 0;
        }
      }
    }
    #endregion
  }
}
