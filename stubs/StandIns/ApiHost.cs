// Stand-in for the IDE's automation API host contract (AutomationApiHost): a provider pairs a WCF
// contract with the type that implements it.
using System;

namespace AutomationApiHost
{
    public interface IApiProvider
    {
        Type ContractType { get; }

        Type ImplementaionType { get; }
    }
}
