using FenraTor.Port.Concrete.Protocols.Competition.SwissTiming;
using FenraTor.Port.Concrete.Protocols.Optical;
using FenraTor.Port.Concrete.Protocols.Optical.Alge;
using FenraTor.Port.Concrete.Protocols.Optical.Microgate;

namespace FenraTor.Port.Support
{
}
