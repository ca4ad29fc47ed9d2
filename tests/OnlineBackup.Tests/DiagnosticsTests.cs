/*
 * Checks two uses of expressions the program fetches from the IPP service by name. The log
 * analysis combines the program's own error table with entries the service supplies. The evaluator
 * runs a fetched expression against the parameters set on it.
 */
using System;
using OnlineBackup.StandIns;
using OnlineBackup.Utilities;
using Xunit;

namespace OnlineBackup.Tests
{
    public class DiagnosticsTests
    {
        // Job 10: the log analysis names the known errors in the program's log, and those the service adds.
        [Fact]
        public void LogAnalysisNamesKnownAndServiceSuppliedErrors()
        {
            using (var service = new IppServiceStandIn())
            {
                // The entry's fields are split by "}${". The asserts below show that its first
                // field is the log text looked for, and the next two come back as "Quota
                // reached(0x200008FF)".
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
                service.SetExpression("SAMPLE_TASK", "if(QBVersion >= Version('29.0') && IsMatch(UserEmail, '@example.com$'), '31.0.2', 'NO_UPDATE')");
                ExpressionEvaluator evaluator = ExpressionEvaluator.GetInstance();
                evaluator.AddGlobalParam("QBVersion", new Version("30.0"));
                evaluator.AddGlobalParam("UserEmail", "owner@example.com");

                string expression = CSUtils.GetExpressionFromServer("SAMPLE_TASK");
                // 30.0 >= 29.0 and the address ends in "@example.com", so the first branch gives
                // "31.0.2". Once QBVersion is replaced with 28.0, the condition fails and
                // "NO_UPDATE" comes back.
                Assert.Equal("31.0.2", evaluator.EvaluateExpression(expression));
                evaluator.AddGlobalParam("QBVersion", new Version("28.0"));
                Assert.Equal("NO_UPDATE", evaluator.EvaluateExpression(expression));
                // An expression that does not parse yields null instead of throwing.
                Assert.Null(evaluator.EvaluateExpression("IsMatch("));
            }
        }
    }
}
