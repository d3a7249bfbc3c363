using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LibreriaMulticast
{
	public static class UtilityMulticast
	{
		/// <summary>
		/// Prova a recuperare un indirizzo dalla prima iterfaccia di rete configurata correttamente
		/// e con indirizzo IPv4
		/// </summary>
		public static IPAddress RicercaIpHostLAN()
		{
			NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

			IPInterfaceProperties properties;

			foreach (NetworkInterface i in interfaces)
			{
				properties = i.GetIPProperties();
				// Only interfaces with a gateway are accepted, which skips loopback and
				// unconfigured adapters.
				if (properties.GatewayAddresses.Count > 0)
				{
					foreach (UnicastIPAddressInformation ip in i.GetIPProperties().UnicastAddresses)
					{
						if (ip.Address.AddressFamily == AddressFamily.InterNetwork) return ip.Address;
					}
				}
			}

			// Thrown when no interface has both a gateway and an IPv4 address.
			throw new Exception("Nessuna interfaccia con gateway configurato.");
		}

		/// <summary>
		/// Prepara il messaggio col testo di test seguendo il form.:
		/// {data/ora} da {ipLocaleMittente:porta} a {Indirizzo Multicast UDP:porta]
		/// </summary>
		private static string MessaggioTest(IPEndPoint mittente, IPEndPoint destinatario)
		{
			return string.Format("Test UDP del {0:dd/MM/yyyy H:mm:ss.fff} da {1} a {2}", DateTime.Now, mittente, destinatario);
		}

		/// <summary>
		/// Invia un messaggio di test scegliendo l'indirizzo col quale uscire in rete
		/// </summary>
		/// <returns>Testo del messaggio</returns>
		public static string InviaMessaggio(IPEndPoint epMulticast, IPAddress ipLocale)
		{
			string msg;

			using (Socket sckInvio = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				MulticastOption ops = new MulticastOption(epMulticast.Address, ipLocale);

				sckInvio.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, ops);

				// TTL 1 keeps the datagram on the local subnet; routers do not forward it.
				sckInvio.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
				// Port 0 lets the system pick a free port; LocalEndPoint is read after Bind so the
				// message text contains the actual sender port.
				sckInvio.Bind(new IPEndPoint(ipLocale, 0));

				//Compongo il messaggio di test con indirizzo mittente e destinatario
				msg = MessaggioTest((IPEndPoint)sckInvio.LocalEndPoint, epMulticast);
				byte[] msgCod = Encoding.UTF8.GetBytes(msg);

				//Stabilisco la connessione diretta coll'indirizzo multicast
				sckInvio.Connect(epMulticast);

				//Invio il messaggio
				sckInvio.Send(msgCod);

				//Abbandono il gruppo UDP
				sckInvio.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, ops);
			}

			return msg;
		}

		/// <summary>
		/// Inizializza la ricezione di messaggi multicast
		/// </summary>
		/// <param name="azione">metodo di una classe che verrà eseguito alla ricezione di messaggi</param>
		public static Socket AvviaListenerUDP(IPEndPoint epMulticast, IPAddress ipLocale, Action<string, IPEndPoint, IPEndPoint> azione)
		{
			//Creo lo socket in ascolto di connessioni sulla porta UDP
			Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			//Specifico le opzioni
			MulticastOption ops = new MulticastOption(epMulticast.Address, ipLocale);

			sck.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, ops);
			sck.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);

			// ReuseAddress lets several listeners bind the same port on the same address, so more
			// than one instance can receive the group traffic.
			sck.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

			//Mi metto in ascolto sull'indirizzo locale indicato su Windows, altrove sull'indirizzo del gruppo:
			//Linux consegna i datagrammi multicast solo ai socket legati al gruppo o all'indirizzo generico
			sck.Bind(new IPEndPoint(OperatingSystem.IsWindows() ? ipLocale : epMulticast.Address, epMulticast.Port));

			//per non bloccare il main thread
			Task.Run(() =>
				{
					//Inizio il ciclo in ascolto
					bool esci = false;
					EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

					while (!esci)
					{
						try
						{
							//Ricevo il messaggio
							int len;
							// Datagrams longer than 2048 bytes are truncated and raise an
							// exception, which ends the loop like any other error.
							byte[] msgCod = new byte[2048];
							IPPacketInformation info;
							SocketFlags flags = SocketFlags.None;

							// ReceiveMessageFrom is used instead of ReceiveFrom because only it
							// yields IPPacketInformation, whose Address is the destination of the
							// datagram (the group), reported as the receiving address.
							len = sck.ReceiveMessageFrom(msgCod, 0, msgCod.Length, ref flags, ref ep, out info);

							string msg = Encoding.UTF8.GetString(msgCod, 0, len);

							IPEndPoint localEndPoint = (IPEndPoint)sck.LocalEndPoint;

							azione(msg, (IPEndPoint)ep, new IPEndPoint(info.Address, localEndPoint.Port));

						}
						catch (Exception)
						{
							esci = true;
						}
					}
				});

			return sck;
		}

		public static void ChiudiListenerUdp(Socket sck, IPEndPoint epMulticast, IPAddress ipLocale)
		{
			//Abbandono il gruppo UDP
			MulticastOption ops = new MulticastOption(epMulticast.Address, ipLocale);
			sck.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, ops);
			// Membership is dropped before Dispose, because the option cannot be set on a closed
			// socket.
			sck.Dispose();
		}
	}
}
