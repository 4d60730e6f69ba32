/*
 * Holds one static flag, _Needs_Context, which starts as true.
 */
namespace msclr.interop
{
    using System;
    
    
    internal class context_node_base
    {
        
        public static Boolean _Needs_Context = true;
    }
}
