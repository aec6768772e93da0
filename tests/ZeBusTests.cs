using RENBEMEX.Zeus.ZeBusWrapper;
using Xunit;

namespace ZeBusWrapper.Tests;

public class ZeBusTests
{
    static string WriteIni(string text)
    {
        string l_Path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "zebus.ini");
        File.WriteAllText(l_Path, text);
        return l_Path;
    }

    [Fact]
    public void SettingsAreReadFromTheIniWithFallbacks()
    {
        string l_Ini = WriteIni("[other]\nPORT=9\n[zebus]\n comm_type = 0 \nPort=4321\nserver_add=busHost\n"
            + "MSG_DESCRIPTOR = Orders\nCOMPR_TYPE=abc\n");

        tagZMIR_ConfigData l_Config = ZeBus_PInvoke.GetConfigData(l_Ini, "ZEBUS");

        Assert.Equal(COMMTYPE.SERVER, l_Config.m_eCommtype);
        Assert.Equal(4321, l_Config.m_iPortNo);
        Assert.Equal("busHost", l_Config.m_strServerAdd);
        Assert.Equal("Orders", l_Config.m_pchMessageDescriptor);
        Assert.Equal(COMPRESSION_TYPE.cZ_LZO_1Z, l_Config.m_eCompressionType);
        Assert.Equal("localhost", l_Config.m_strSourceAdd);
        Assert.Equal(DGRAM_TYPE.UCAST, l_Config.m_eDgramType);
        Assert.Equal(IMPLEMENTATION_TYPE.SYNCH_IMPL, l_Config.m_eImplementationType);
        Assert.Equal(10u, l_Config.m_iTCPServerBackLog);
        Assert.Equal(0, ZeBus_PInvoke.GetConfigData(l_Ini + ".missing", "zebus").m_iPortNo);
    }
}
