/*
 * Supplies the base address and endpoint name that ComunicatorInitializerBase asks for, building
 * both at run time: the address from a list of character codes, the name from an arithmetic loop.
 */
using ElreRo.Common.Comunication;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ElreRo.Hub.Comunication
{
    public class SgComunicatorInitializer : ComunicatorInitializerBase
    {
        protected override string BaseAddress()
        {
            return
            new List<int> {110,101,116,46,112,105,112,101,58,47,47,108,111,99,97,108,104,111,115,116,47,112,110,115,48,52,110,99,55,84,117,99,86,57,53,111,100,66,100,53,81,81,97,65,113,49,99,89,89,79,118,82,115,78,71,105,101,114,57,89,76,100,99,49,50,79,75,74,69,65,48,72,113,82,56,66
            }.Aggregate("", (f, d) => f += ((char)d).ToString());
        }


        protected override string EndpointName()
        {
            var resultBuilder = new StringBuilder();
            var end = 91;
            // The counter runs from 1 to 90, so the name always has 90 characters; the while loops
            // and the 92 check keep each code within 48 to 126 and never equal to 92.
            for (var i = 1; i < end; i++)
            {
                var k = i + (end - i) % (11 + 10) + i * 7;
                while (k > 126)
                    k -= (87 + i);
                while (k < 48)
                    k += (87 - 46);
                if (k == 92)
                    k += 2;
                resultBuilder.Append((char)k);
            }
            return resultBuilder.ToString();
        }
    }
}
