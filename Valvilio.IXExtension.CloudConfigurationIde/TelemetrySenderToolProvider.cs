/*
 * Exported through MEF as a runtime tool provider, it announces TelemetrySenderTool as its single
 * tool type, and each read of RuntimeTools builds a new list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Core.Api.RuntimeControl;
using Valvilio.IXExtension.TelemetrySender;

namespace Valvilio.IXExtension.CloudConfigurationIde
{
    [Export(typeof(IRuntimeToolProvider))]
    internal sealed class TelemetrySenderToolProvider : IRuntimeToolProvider
    {
        public IEnumerable<Type> RuntimeTools
        {
            get { return new List<Type> { typeof(TelemetrySenderTool) }; }
        }
    }
}
