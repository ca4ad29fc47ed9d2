/*
 * Evaluates NCalc expressions against one shared set of named parameters describing the running
 * client. A single, lazily created instance seeds the parameters with the app version, OS version,
 * process bitness, a service flag, an administrator check and a user cell value. Callers can then
 * add, replace or remove parameters. EvaluateExpression hands the whole static dictionary to each
 * NCalc Expression, adds four custom functions, and returns null when parsing or evaluation
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using NCalc;

namespace OnlineBackup.Utilities
{
    class ExpressionEvaluator
    {
        /// <summary>
        /// Created once, under s_lock, by GetInstance.
        /// </summary>
        private static ExpressionEvaluator expressionEvaluatorInstance;
        private static object s_lock = new object();
        /// <summary>
        /// Static, so all evaluations share it. EvaluateExpression passes this same dictionary, so
        /// parameters added later are visible to later evaluations.
        /// </summary>
        private static Dictionary<string, object> globalParams = new Dictionary<string, object>();

        public const string APP_VERSION = "AppVersion";
        public const string OS_PLATFORM_TYPE = "OSPlatformType";
        public const string OS_ARCH_TYPE = "OSArchitectureType";
        public const string IS_SETUP_COMPLETE = "IsSetupComplete";
        public const string IS_SIGNED_UP = "IsSignedUp";
        public const string COHORT = "Cohort";
        public const string QB_VERSION = "QBVersion";
        public const string IS_ADMIN = "IsAdmin";
        public const string WITH_SERVICE = "WithService";
        public const string USER_CELL = "UserCell";
        public const string USER_LOGIN = "UserLogin";
        public const string USER_EMAIL = "UserEmail";
        public const string USER_NAME = "UserName";
        public const string IPP_SCHEMA = "IPPSchema";

        /// <summary>
        /// A failure at any step is logged, and the parameters added before that step remain.
        /// </summary>
        private ExpressionEvaluator()
        {
            try
            {
                AddGlobalParam(APP_VERSION, new Version("1.51.21.4003"));
                // Keeps only the major and minor OS version numbers, for example "6.1".
                string osPlatformType = string.Format("{0}.{1}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor);
                AddGlobalParam(OS_PLATFORM_TYPE, osPlatformType);
                // IntPtr.Size is 8 in a 64-bit process, so this describes the process rather than
                // necessarily the OS.
                AddGlobalParam(OS_ARCH_TYPE, IntPtr.Size == 8 ? "64" : "32");
                AddGlobalParam(WITH_SERVICE, "Y");                          //true, since we are not register as windows service

                AddGlobalParam(IS_ADMIN, IsUserAdministrator());

                AddGlobalParam(USER_CELL, 100);
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ExpressionEvaluator constructor failed", ex);
            }
        }

        public static ExpressionEvaluator GetInstance()
        {
            // Double-checked locking. The outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each creating one.
            if (expressionEvaluatorInstance == null)
            {
                lock (s_lock)
                {
                    if (expressionEvaluatorInstance == null)
                    {
                        expressionEvaluatorInstance = new ExpressionEvaluator();
                    }
                }
            }
            return expressionEvaluatorInstance;
        }

        /// <summary>
        /// Overwrites any existing value for the key.
        /// </summary>
        public void AddGlobalParam(string key, object value)
        {
            ExpressionEvaluator.globalParams[key] = value;
        }

        public bool RemoveGlobalParam(string key)
        {
            return ExpressionEvaluator.globalParams.Remove(key);
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public object GetGlobalParam(string key)
        {
            object value = null;
            if (ExpressionEvaluator.globalParams.ContainsKey(key))
            {
                value = ExpressionEvaluator.globalParams[key];
            }

            return value;
        }

        public object EvaluateExpression(string expr)
        {
            object value = null;
            try
            {
                Expression expression = new Expression(expr);
                expression.Parameters = globalParams;
                // Custom functions: Version(text) builds a System.Version, and Now() gives the
                // local time. CompareDateTime(a, b) returns DateTime.Compare, which is negative,
                // zero or positive. IsMatch(input, pattern) is a case-insensitive regex test, so
                // IsMatch('Abc', 'b') is true.
                expression.EvaluateFunction += delegate(string name, FunctionArgs args)
                {             
                    if (name == "Version")
                    {
                        args.Result = new Version(args.Parameters[0].Evaluate() as string);
                    }
                    else if (name == "Now")
                    {
                        args.Result = DateTime.Now;
                    }
                    else if (name == "CompareDateTime")
                    {
                        DateTime param1 = (DateTime)(args.Parameters[0].Evaluate());
                        DateTime param2 = (DateTime)(args.Parameters[1].Evaluate());
                        args.Result = DateTime.Compare(param1, param2);
                    }
                    else if (name == "IsMatch")
                    {
                        args.Result = false;
                        if (Regex.IsMatch(args.Parameters[0].Evaluate() as string, args.Parameters[1].Evaluate() as string, RegexOptions.IgnoreCase))
                        {
                            args.Result = true;
                        }
                    }
                };

                value = expression.Evaluate();
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("EvaluateExpression failed", ex);
            }
            return value;
        }

        /// <summary>
        /// Any exception during the role check gives false instead of propagating.
        /// </summary>
        public bool IsUserAdministrator()
        {
            bool isAdmin = false;

            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }

            return isAdmin;
        }
    }
}
