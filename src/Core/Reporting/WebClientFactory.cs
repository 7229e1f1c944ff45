/*
 * Builds a new WebClient on each call. Relative request paths resolve against one base address,
 * the current Windows credentials are sent, and JSON is requested.
 */
using System;
using System.Net;

namespace Alvotra.FirmwareManager.Core.Reporting
{
    public class WebClientFactory
    {
        private readonly string _baseAddress;

        public WebClientFactory(string baseAddress)
        {
            // A null base address fails here, when the factory is built, rather than at the first
            // request.
            _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));
        }

        public WebClient Create()
        {
            return new WebClient()
            {
                BaseAddress = _baseAddress,
                UseDefaultCredentials = true,
                Headers =
                {
                    {"Accept", "application/json"}
                }
            };
        }

    }
}
