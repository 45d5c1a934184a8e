/*
 * Call outcome codes: NoAction is -1, Done is 0, Exception is 1.
 */
using System;

using System.ServiceModel;


namespace FacadeDeaClient {
    public enum CallResultCode {
        NoAction = -1,
        Done = 0,
        Exception = 1
    }
}
