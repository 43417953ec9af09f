/*
 * Declares an empty Global class; it holds no members or behaviour.
 */
using System;

namespace Zalrivex.Skyline.Converter.MasterService
{
    public class Global 
    {
    }
}
