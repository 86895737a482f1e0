using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel ;
using System.Text ;

namespace GestionPostes
{
	public class ServiceGestionGhost : System.ServiceProcess.ServiceBase
	{
		private System.Net.Sockets.Socket s = null ;
		private System.Net.EndPoint localEP = null ;
		private System.Net.EndPoint remoteEP = null ;
		private string cheminShutdown = @"c:\config\shutdown.exe" ;
		private string cheminMessage = @"c:\config\message.exe" ;
		/// <summary>
		/// The service listens on this port and announces itself on numPortGestion.
		/// </summary>
		private int    numPortService = 65402 ;
		private int    numPortGestion = 65400 ;

		private byte[] message = new byte[1024];
		private char separateurChar = (char)219 ;  // Û
		/// <summary>
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public ServiceGestionGhost()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ServiceGestionGhost() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		/// <summary> 
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// ServiceGestionGhost
			// 
			this.CanShutdown = true;
			this.ServiceName = "ServiceGestionGhost";

		}

		/// <summary> 
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Exécute la commande startup
		/// A partir de ce point, le serveur attend les demandes de clients
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args)
		{
			try
			{
				s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp) ;
		
				System.Net.IPAddress adrIpv4 = this.getAdrIpV4(System.Net.Dns.GetHostName()) ;
				localEP = new System.Net.IPEndPoint(adrIpv4 , numPortService) ;
				
				// lier le port
				s.Bind(localEP) ;

				// recevoir dans un tableau de 1024 octets
				remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
				System.Array.Clear(message, 0, message.Length);
				s.BeginReceiveFrom(message, 0, message.Length, System.Net.Sockets.SocketFlags.None, ref remoteEP, new AsyncCallback(this.beginReceiveFrom_CallBack), null);
				envoyerConnexion(true);
			}
			catch(Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry( "Administration Poste" , "System.OnStart : " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error , 401 ) ;
			}
		}

		private System.Net.IPAddress getAdrIpV4(string hote)
		{
			// cette méthode retourne la première adresse IPv4 de l'hôte
			System.Net.IPHostEntry iphote = System.Net.Dns.GetHostEntry(hote);
			foreach (System.Net.IPAddress adrIp in iphote.AddressList)
			{
				if (adrIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				{
					return adrIp;
				}
			}
			// A null result makes the IPEndPoint constructor throw. In OnStart that is only
			// logged, so the service runs without listening.
			return null;
		}

		private void envoyerConnexion(bool ok)
		{
			// cette procédure est utilisée lors du lancement du service et lors de l'arrêt
			// du service pour prévenir les postes en service ou non
			try
			{
				string status;
				if(ok)
				{
					status = "ok";
				}
				else
				{
					status = "ko";
				}
				byte[] messageEnvoi = new byte[100] ;

				System.Net.Sockets.Socket envoyeur;
				// Creation de la socket
				envoyeur = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp) ;
				// Without the broadcast option, sending to the broadcast address fails.
				envoyeur.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Broadcast, 1) ;

				// lier la socket à l'adresse locale
				string nom = System.Net.Dns.GetHostName() ;
				System.Net.IPAddress adrIpv4 = this.getAdrIpV4(nom) ;
				System.Net.EndPoint local = new System.Net.IPEndPoint(adrIpv4 , 0) ;
				envoyeur.Bind(local) ;

				// diffuser vers le port de gestion
				remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["adresseDiffusion"]), numPortGestion);

				messageEnvoi = System.Text.Encoding.UTF8.GetBytes(nom + separateurChar + adrIpv4 + separateurChar + status + separateurChar);

				envoyeur.SendTo(messageEnvoi, remoteEP);
				envoyeur.Close();
			}
			catch(Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry( "Administration Poste" , "System.envoyerConnexion : " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error , 402 ) ;
			}
		}

		private void beginReceiveFrom_CallBack( System.IAsyncResult ar )
		{
			// This stays as the log label if the failure happens before the message is decoded.
			string messageEvt = "noAction" ;
			try
			{
				// déterminer l'octet recu et le traitement à faire
				s.EndReceiveFrom(ar, ref remoteEP);
				// The whole 1024-byte buffer is decoded, not just the bytes received. This works
				// only because the buffer is zeroed before every receive: the trailing NULs become
				// spaces and are trimmed away.
				messageEvt = System.Text.Encoding.UTF8.GetString(message, 0, message.Length) ;
				messageEvt = messageEvt.Replace("\0"," ").Trim();

				// Commands must match exactly and are case-sensitive. Any other text is ignored,
				// and listening continues.
				switch (messageEvt)
				{
					case "ghoster" :
						Process oProcessMessage = new Process();
						ProcessStartInfo oStartInfoMessage = new System.Diagnostics.ProcessStartInfo(cheminMessage);
						oStartInfoMessage.UseShellExecute = false;

						oProcessMessage.StartInfo = oStartInfoMessage;
						oProcessMessage.Start() ;
						// This waits at most 30 seconds, then carries on whether or not the
						// message program has exited.
						oProcessMessage.WaitForExit(30000);

						// préparation du redémarrage sur le winPE
						System.IO.File.Copy(@"c:\config\boot.gho", @"c:\boot.ini", true);
						
						// The boot file is copied before shutdown.exe starts, so the restart picks
						// it up. A failed copy throws, and the restart is skipped.
						Process oProcessShutdown = new System.Diagnostics.Process();
						ProcessStartInfo oStartInfoShutdown = new System.Diagnostics.ProcessStartInfo(cheminShutdown , " -r -f -t 30") ;
						oStartInfoShutdown.CreateNoWindow = true;
						oStartInfoShutdown.UseShellExecute = false;
						oProcessShutdown.StartInfo = oStartInfoShutdown;
						oProcessShutdown.Start() ;
						break;
					case "testerConnexion" :
						// The reply is broadcast to the management port, not sent back to the
						// requester.
						envoyerConnexion(true);
						break;
				}

				// buffer à blanc
				remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
				// Leftover bytes from a longer earlier datagram would corrupt the next command,
				// because decoding ignores the received length.
				System.Array.Clear(message, 0, message.Length);

				// attendre la prochaine lecture
				s.BeginReceiveFrom(message, 0, message.Length, System.Net.Sockets.SocketFlags.None, ref remoteEP, new AsyncCallback(this.beginReceiveFrom_CallBack), null);
			}
			catch(Exception ex)
			{
				// Any failure, including a bad datagram, re-arms the receive so the service keeps
				// listening. Only ObjectDisposedException, raised once s is closed in OnStop or
				// OnShutdown, ends the loop.
				System.Diagnostics.EventLog.WriteEntry( "Administration Poste" , messageEvt + " : " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error , 106 ) ;

				// attendre la prochaine lecture, sauf si la socket est fermée (arrêt du service)
				if (!(ex is ObjectDisposedException))
				{
					remoteEP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
					System.Array.Clear(message, 0, message.Length);
					s.BeginReceiveFrom(message, 0, message.Length, System.Net.Sockets.SocketFlags.None, ref remoteEP, new AsyncCallback(this.beginReceiveFrom_CallBack), null);
				}
			}
		}

		/// <summary>
		/// Executes the STOP command
		/// In this point, this server takes request to stop Listening clients
		/// </summary>
		protected override void OnStop()
		{
			try
			{
				envoyerConnexion(false);
				// The announcement uses its own socket, so it can go out before s is closed.
				// Closing s ends the pending receive.
				s.Close();
			}
			catch(Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry( "Administration Poste" , "System.OnStop : " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error , 404 ) ;
			}
		}

		/// <summary>
		/// Executes the SHUTDOWN command
		/// In this point, this server takes request to shutdown, because his OS action to shutdown
		/// </summary>
		protected override void OnShutdown()
		{
			try
			{
				base.OnShutdown();
				envoyerConnexion(false);
				s.Close();
			}
			catch(Exception ex)
			{
				System.Diagnostics.EventLog.WriteEntry( "Administration Poste" , "System.OnShutdown : " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error , 405 ) ;
			}
		}
	}
}
