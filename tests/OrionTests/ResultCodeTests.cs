/*
 * Checks that ResultCode maps a code to its name and its text, and that both lookups return "" for
 * codes without one.
 */
using Orion;
using Xunit;

namespace OrionTests
{
    public class ResultCodeTests
    {
        [Fact]
        public void NameAndTextOfACode()
        {
            Assert.Equal("Module_Started", ResultCode.GetCodeName(ResultCode.Module_Started));
            Assert.Equal("Старт", ResultCode.GetCodeText(4146u));
            Assert.Equal("", ResultCode.GetCodeText(ResultCode.UserSuccessCode));
            Assert.Equal("", ResultCode.GetCodeName(12345u));
        }
    }
}
