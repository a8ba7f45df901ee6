/*
 * Returns a new list of the seven footer row names, in display order, on each call. The list is
 * sized first and then filled through a span over its backing array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation;

public class FooterDefinitionProvider : IFooterDefinitionProvider
{
    public List<FooterRowName> GetFooterRowNames()
    {
        List<FooterRowName> result = new List<FooterRowName>(7);
        // SetCount raises Count to 7 so that span indexes 0 to 6 exist. Without it the span would
        // be empty and the writes would throw.
        CollectionsMarshal.SetCount(result, 7);
        Span<FooterRowName> span = CollectionsMarshal.AsSpan(result);
        int num = 0;
        span[num] = FooterRowName.BusductSpec;
        num++;
        span[num] = FooterRowName.BusductSize;
        num++;
        span[num] = FooterRowName.Material;
        num++;
        span[num] = FooterRowName.MaxVoltageDrop;
        num++;
        span[num] = FooterRowName.MaxVoltageDropLength;
        num++;
        span[num] = FooterRowName.SystemLoadCapacity;
        num++;
        span[num] = FooterRowName.TrLoadCapacity;
        return result;
    }
}
