/*
 * Drives the built ConfigPoste.exe on a fresh fake workstation and checks the state kept in
 * c:\config\etat.txt. The state ghostee leads to naming and addressing, okNomEtAdrIP to joining
 * the domain, and ok to nothing at all. Each test seeds the state, the parameters, the WMI lines
 * and a domain account through nouveauPoste, then runs the program once. It then reads back the
 * WMI file that the stub's InvokeMethod rewrites, the state file, and the files left by commands
 * such as shutdown.
 */
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	public class TestsConfigPoste
	{
		/// <summary>
		/// Two active adapters: only the one whose MAC is listed in postes.txt may change, so
		/// carte1 must come back unchanged.
		/// </summary>
		const string carte1 = "Win32_NetworkAdapterConfiguration MACAddress=00:0C:29:AA:BB:01 IPEnabled=true DHCPEnabled=false IPAddress=10.0.0.5 IPSubnet=255.0.0.0";
		const string carte2 = "Win32_NetworkAdapterConfiguration MACAddress=00:0C:29:AA:BB:02 IPEnabled=true DHCPEnabled=false IPAddress=10.0.0.6 IPSubnet=255.0.0.0";

		static Poste nouveauPoste(string etat)
		{
			Poste poste = new Poste();
			poste.Ecrire(@"c:\config\etat.txt", etat);
			// DOMAINE and the admDom mdpDom pair match domaines/DOMAINE.txt, so the join succeeds
			// unless a test rewrites that file; the last value is the mask expected on a static
			// address.
			poste.Ecrire(@"c:\config\param.txt", "DOMAINE", "admin", "mdpLocal", "admDom", "mdpDom", "255.255.255.0");
			poste.Ecrire("wmi/localhost.txt", "Win32_ComputerSystem Name=MASTER Domain=WORKGROUP", carte1, carte2);
			Directory.CreateDirectory(poste["domaines"]);
			poste.Ecrire("domaines/DOMAINE.txt", "admDom mdpDom");
			return poste;
		}

		[Theory]
		[InlineData("192.168.1.50", "DHCPEnabled=false IPAddress=192.168.1.50 IPSubnet=255.255.255.0")]
		[InlineData("0.0.0.0", "DHCPEnabled=true IPAddress=10.0.0.6 IPSubnet=255.0.0.0")]
		public void PremierDemarrage_NommeLePosteEtRegleLaCarteListee(string ip, string reglage)
		{
			Poste poste = nouveauPoste("ghostee");
			poste.Ecrire(@"c:\config\postes.txt", "00:0C:29:AA:BB:02/" + ip + "/PC50/S1");

			poste.ConfigPoste();

			// Name goes from MASTER to PC50 while Domain stays WORKGROUP until the second start.
			Assert.Equal(new[] {
				"Win32_ComputerSystem Name=PC50 Domain=WORKGROUP",
				carte1,
				"Win32_NetworkAdapterConfiguration MACAddress=00:0C:29:AA:BB:02 IPEnabled=true " + reglage
			}, File.ReadAllLines(poste["wmi/localhost.txt"]));
			Assert.Equal(poste.Lire(@"c:\config\boot.ok"), poste.Lire(@"c:\boot.ini"));
			Assert.Equal("okNomEtAdrIP", poste.Lire(@"c:\config\etat.txt"));
			// shutdown.txt is written by a detached process, hence Attendre; -r asks for a
			// restart.
			Assert.Equal("-r -f", poste.Attendre("shutdown.txt"));
		}

		[Fact]
		public void SecondDemarrage_JointLeDomaineOuvreLesPortsEtFermeLaSession()
		{
			Poste poste = nouveauPoste("okNomEtAdrIP");

			poste.ConfigPoste();

			Assert.Contains("Domain=DOMAINE", File.ReadAllLines(poste["wmi/localhost.txt"])[0]);
			Assert.Equal("UDP 65400 admPoste1\nUDP 65402 admPoste2", poste.Lire("firewall.txt"));
			// After a successful join, the file holding the passwords must be gone.
			Assert.False(File.Exists(poste[@"c:\config\param.txt"]));
			XElement winlogon = XElement.Load(poste["registre/LocalMachine/software/microsoft/windows nt/currentversion/winlogon/values.xml"]);
			Assert.Contains(winlogon.Elements(), v => (string)v.Attribute("name") == "DefaultDomainName" && v.Value == "DOMAINE");
			Assert.Equal("ok", poste.Lire(@"c:\config\etat.txt"));
			Assert.Equal("-u -f", poste.Attendre("shutdown.txt"));
		}

		[Fact]
		public void SecondDemarrage_AjoutRefuse_ErreurSansFermerLaSession()
		{
			Poste poste = nouveauPoste("okNomEtAdrIP");
			poste.Ecrire("domaines/DOMAINE.txt", "admDom autreMdp");

			poste.ConfigPoste();

			// The stub returns 1326 when the user and password pair is missing from the domain
			// file; the state is not advanced and no logoff or firewall change follows.
			Assert.Contains("code 1326", poste.Lire(@"c:\config\erreur.txt"));
			Assert.Equal("okNomEtAdrIP", poste.Lire(@"c:\config\etat.txt"));
			Assert.Contains("Domain=WORKGROUP", File.ReadAllLines(poste["wmi/localhost.txt"])[0]);
			Assert.False(File.Exists(poste["shutdown.txt"]) || File.Exists(poste["firewall.txt"]));
		}

		[Fact]
		public void Erreur_EcritErreurEtEffaceLesParametres()
		{
			Poste poste = nouveauPoste("ghostee");

			poste.ConfigPoste();

			string erreur = poste.Lire(@"c:\config\erreur.txt");
			// Without postes.txt the run fails; the exception type and file name reach erreur.txt,
			// param.txt is still removed, and the state stays ghostee.
			Assert.StartsWith("Erreur : System.IO.FileNotFoundException", erreur);
			Assert.Contains("postes.txt", erreur);
			Assert.False(File.Exists(poste[@"c:\config\param.txt"]));
			Assert.Equal("ghostee", poste.Lire(@"c:\config\etat.txt"));
		}

		[Fact]
		public void EtatOk_NeChangeRien()
		{
			Poste poste = nouveauPoste("ok");

			poste.ConfigPoste();

			Assert.Equal("ok", poste.Lire(@"c:\config\etat.txt"));
			// In state ok nothing runs, so even param.txt is left in place.
			Assert.True(File.Exists(poste[@"c:\config\param.txt"]));
			Assert.Equal("Win32_ComputerSystem Name=MASTER Domain=WORKGROUP", File.ReadAllLines(poste["wmi/localhost.txt"])[0]);
			Assert.False(File.Exists(poste["shutdown.txt"]) || File.Exists(poste[@"c:\config\erreur.txt"]));
		}
	}
}
