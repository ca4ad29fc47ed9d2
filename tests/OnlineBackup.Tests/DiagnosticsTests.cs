using System;
using System.IO;
using OnlineBackup.StandIns;
using OnlineBackup.Utilities;
using Xunit;

namespace OnlineBackup.Tests
{
    public class DiagnosticsTests : IDisposable
    {
        private readonly string m_logFolder = Path.Combine(Path.GetTempPath(), "olbu-diag-" + Guid.NewGuid().ToString("N"));

        public DiagnosticsTests()
        {
            ProgramState.Start();
            OnlineBackupConstants.WorkingPath = m_logFolder;
        }

        public void Dispose()
        {
            OnlineBackupConstants.WorkingPath = ProgramState.WorkFolder;
            Directory.Delete(m_logFolder, true);
        }

        // Job 10: the log analysis names the known errors in the program's log, and those the service adds.
        [Fact]
        public void LogAnalysisNamesKnownAndServiceSuppliedErrors()
        {
            using (var service = new IppServiceStandIn())
            {
                service.SetExpression(ErrorAnalysisUtil.ANALYZE_LOG_EXPRESSION, "quota reached for set}${200008FF}${Quota reached}${USER");
                Logger.WriteToLog("Backup started");
                Logger.WriteToLog("Backup failed, error 0x200008BB");
                Logger.WriteToLog("Server said: quota reached for set Custom Data");

                string analysis = new ErrorAnalysisUtil().AnalyzeLog();

                Assert.Contains("Not enough disk space(0x200008BB)", analysis);
                Assert.Contains("Quota reached(0x200008FF)", analysis);
                Assert.DoesNotContain("Cap exceeded", analysis);
            }
        }

        // The service's expressions are evaluated against what the program knows about the machine and user.
        [Fact]
        public void ServiceExpressionIsEvaluatedAgainstMachineFacts()
        {
            using (var service = new IppServiceStandIn())
            {
                service.SetExpression("UPDATE_TASK", "if(QBVersion >= Version('29.0') && IsMatch(UserEmail, '@example.com$'), '31.0.2', 'NO_UPDATE')");
                ExpressionEvaluator evaluator = ExpressionEvaluator.GetInstance();
                evaluator.AddGlobalParam("QBVersion", new Version("30.0"));
                evaluator.AddGlobalParam("UserEmail", "owner@example.com");

                string expression = CSUtils.GetExpressionFromServer("UPDATE_TASK");
                Assert.Equal("31.0.2", evaluator.EvaluateExpression(expression));
                evaluator.AddGlobalParam("QBVersion", new Version("28.0"));
                Assert.Equal("NO_UPDATE", evaluator.EvaluateExpression(expression));
                Assert.Null(evaluator.EvaluateExpression("IsMatch("));
            }
        }

        // A failing check is reported with what was found; it passes once the cause is gone.
        [Fact]
        public void FailingCheckIsReportedWithWhatWasFound()
        {
            bool wasRunning = IBuEngHostProxy.RunningServices.Remove(IBuEngHostProxy.ServiceName);
            try
            {
                string details;
                Assert.Equal(CSUtils.Result.Error, CSUtils.RunDiagnostics(CSUtils.DiagnosticType.Service, out details));
                Assert.Contains(IBuEngHostProxy.ServiceName, details);
                IBuEngHostProxy.RunningServices.Add(IBuEngHostProxy.ServiceName);
                Assert.Equal(0, CSUtils.RunDiagnostics(CSUtils.DiagnosticType.Service));
                Assert.Equal(CSUtils.Result.Ok, CSUtils.RunDiagnostics(CSUtils.DiagnosticType.Permission, out details));
            }
            finally
            {
                if (!wasRunning) IBuEngHostProxy.RunningServices.Remove(IBuEngHostProxy.ServiceName);
            }
        }
    }
}
