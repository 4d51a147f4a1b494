/*
 * Public methods that deliberately throw an exception, dereference null, and log an error, a
 * warning and a failed verification, so each log or crash path can be triggered on demand.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class ClientCrashReportTester : MonoBehaviour {
        public void ThrowException() {
            throw new Exception("this is at test exception");
        }

        public void NullReference() {
            GameObject newObj = null;
            // newObj is null, so this call throws a NullReferenceException.
            newObj.ToString();
        }

        public void LogError() {
            XDebug.LogError("Test log error");
        }

        public void LogWarning() {
            XDebug.LogWarning("Test log warning");
        }

        public void VerifyFail() {
            XDebug.Verify(false, "Test verify fail");
        }
    }
}
