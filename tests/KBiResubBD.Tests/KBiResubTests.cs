using System.Runtime.InteropServices;
using KBiResubBD;
using Xunit;

namespace KBiResubBD.Tests
{
    public class KBiResubTests
    {
        [Fact]
        public void LlamadaAntesDeSet_AppserverEsCOMException()
        {
            Assert.Throws<COMException>(() => new KBiResub().BuscarFechaServidor());
        }
    }
}
