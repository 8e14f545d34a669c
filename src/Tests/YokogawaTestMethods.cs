/*
 * Test steps that act on the programmer at this test's nest in the registered YokogawaService and
 * report each outcome as a step result. Erase, Program, Verify and EPV read a MssgOK text,
 * "Temporal" by default. When the device call throws, these steps pass only if the exception
 * message contains that text. Model selection and the blank checks fail on any exception. None of
 * these steps consult the service's ready flags; they index DevCollection directly.
 */
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using YokogawaManager.Properties;
using YokogawaManager.Services;
using Serilog;
using IDEA.TestExecutive.Core.Test;

namespace YokogawaManager.Tests
{
    public class YokogawaTestMethods : TestMethodPackageBase
    {
        #region Test Packge handling

        public override IDEA.TestExecutive.Core.Interfaces.ITestPackageDescriptor GetTestMethodPackageDescriptor()
        {
            return new TestPackageDescriptor(typeof(YokogawaTestMethods), this);
        }

        #endregion

        public StepExecutionResult YokogawaSelectModel(StepExecutionInput paramList)
        {
            var yokogawaService = ServiceManager.GetRegisteredService<YokogawaService>();
            try
            {
                // IsFlash defaults to true. False selects the script's model name with "EEE"
                // appended, so script Motor selects MotorEEE.
                var isFlash = paramList.GetStepParameterValue("IsFlash", true);
                var curScript = ModelProvider.GetCurrentModel();
                if (curScript == null)
                {
                    var scriptNullMsg = Resource.CouldNotRetrieveData + " " + Resource.From.ToLower() + " " + Resource.CurrentScript.ToLower();
                    return StepExecutionResult.CreateFailedResult(scriptNullMsg);
                }

                var modelName = curScript.Name;
                if (isFlash == false)
                    modelName += "EEE";
                
                yokogawaService.DevCollection[this.Nest].SelectModel(modelName);
                return StepExecutionResult.CreatePassedResult();
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateFailedResult(e.Message);
            }
        }

        public StepExecutionResult YokogawaEPV(
            StepExecutionInput paramList)
        {
             // MssgOK is read outside the try so the catch can match the error text against it.
             var mssgOK = paramList.GetStepParameterValueOrDefault("MssgOK", "Temporal");
            try
            {
                var isEEPROM =paramList.GetStepParameterValueOrDefault("IsEEprom",  false);
                var retries = paramList.GetStepParameterValueOrDefault("Retries",  1);
                var waitBetweenRetries = paramList.GetStepParameterValueOrDefault("Wait Between Retries", 500);
               
                // Retries defaults to a single attempt, with 500 between attempts. The passed
                // message shows the checksum as four hex digits.
                var checksum = EPV(retries, waitBetweenRetries, isEEPROM);

                return StepExecutionResult.CreatePassedResult($"Checksum {nameof(YokogawaEPV)}: {checksum:X4}");
            }
            catch (Exception e)
            {
                Log.Error(e, "Programmer response: {Message} text to find: {Mssg}", e.Message, mssgOK);
                return StepExecutionResult.CreateAutoResult(e.Message.Contains(mssgOK), e.Message);
            }
        }

        private int EPV(int retries, int waitBetweenRetries, bool isEEPROM)
        {
            var yokogawaService = ServiceManager.GetRegisteredService<YokogawaService>();
            // Zero or negative retries become one attempt. The count is the total number of
            // attempts: with 2, the first failure sleeps once, and the second failure is rethrown.
            retries = retries <= 0 ? 1 : retries;

            while (retries > 0)
            {
                try
                {
                    // IsEEprom true calls Program and false calls EPR, and each returns the
                    // checksum.
                    var checksum = isEEPROM
                        ? yokogawaService.DevCollection[this.Nest].Program()
                        : yokogawaService.DevCollection[this.Nest].EPR();

                    var status = yokogawaService.DevCollection[this.Nest].GetStatus();
                    if (!string.IsNullOrEmpty(status)) 
                        Log.Information("Yokogawa[N{Nest}] Status: {Status}", this.Nest+1, status);

                    Log.Debug("Tokogawa Checksum FlashEPV: {Checksum}", checksum.ToString("X4"));
                    return checksum;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error EPV Yokogawa, retrying? Retries left: {Ret}", retries);
                    if (--retries > 0)
                    {
                        // Only give it a break and retry, if there are available retries left, it make no sense to eait just to give an exception after that.
                        Thread.Sleep(waitBetweenRetries);

                    }
                    else
                    {
                        // no more retries... leave it and thrown the exception
                        throw;
                    }
                }
            }
            // The loop either returns a checksum or rethrows, so this line is not reached.
            Log.Verbose("Yokogawa EPV should not reach here!");
            return 0;
        }

        public StepExecutionResult YokogawaBlankCheck(StepExecutionInput paramList)
        {

            try
            {
                
                // Passes when the device reports blank. A thrown error fails the step.
                var isBlank = this.IsDeviceBlank();
                return StepExecutionResult.CreateAutoResult(isBlank, $"Device is blank: {isBlank}");
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateFailedResult(e.Message);
            }
        }

        public StepExecutionResult YokogawaNotBlankCheck(StepExecutionInput paramList)
        {
            try
            {
                var isBlank = this.IsDeviceBlank();

                // Inverse of the blank check: passes only when the device reports not blank.
                return StepExecutionResult.CreateAutoResult(isBlank == false, $"Device is blank: {isBlank}");
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateFailedResult(e.Message);
            }
        }

        private bool IsDeviceBlank()
        {
            var yokogawaSrv = ServiceManager.GetRegisteredService<YokogawaService>();
            return yokogawaSrv.DevCollection[Nest].IsDeviceBlank();
        }
        

        public StepExecutionResult YokogawaErase(StepExecutionInput paramList)
        {
            // The service is fetched before the try, so a lookup failure is not turned into a step
            // result.
            var mssgOK = paramList.GetStepParameterValueOrDefault("MssgOK", "Temporal");
            var yokogawaService = ServiceManager.GetRegisteredService<YokogawaService>();
            try
            {
                yokogawaService.DevCollection[this.Nest].Erase();
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateAutoResult(e.Message.Contains(mssgOK), e.Message);
            }
            return StepExecutionResult.CreatePassedResult();
        }

        public StepExecutionResult YokogawaProgram(StepExecutionInput paramList)
        {
            var mssgOK = paramList.GetStepParameterValueOrDefault("MssgOK", "Temporal");
            var yokogawaService = ServiceManager.GetRegisteredService<YokogawaService>();
            try
            {
                // The checksum from Program is only logged. The step passes whenever Program does
                // not throw.
                var sum =  yokogawaService.DevCollection[this.Nest].Program();
                Log.Debug("Checksum FlashProgram: {Checksum}", sum.ToString("X4"));
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateAutoResult(e.Message.Contains(mssgOK), e.Message);
            }
            return StepExecutionResult.CreatePassedResult();
        }

        public StepExecutionResult YokogawaVerify(StepExecutionInput paramList)
        {
            var mssgOK = paramList.GetStepParameterValueOrDefault("MssgOK", "Temporal");
            var yokogawaService = ServiceManager.GetRegisteredService<YokogawaService>();
            try
            {
                // Calls the device's own buffer verify, not the service's sum comparison.
                yokogawaService.DevCollection[this.Nest].VerifyBuffer();
            }
            catch (Exception e)
            {
                return StepExecutionResult.CreateAutoResult(e.Message.Contains(mssgOK), e.Message);
            }
            return StepExecutionResult.CreatePassedResult();
        }
    }
}
