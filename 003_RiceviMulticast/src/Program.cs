using LibreriaMulticast;
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;

namespace RiceviMulticast {
    class Program {
        static string[] indirizzi = new string[] { "224.4.4.4", "224.5.5.5" };
        static object bloccoConsole = new object();

        /// <summary>
        /// Returns the first IPv4 address of the first adapter that has at least one gateway, or
        /// null if none qualifies. Adapters without a gateway, such as loopback, are skipped.
        /// </summary>
        static IPAddress RicercaIpHostLAN() {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters) {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                if (properties.GatewayAddresses.Count > 0) {
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses) {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork) {
                            return ip.Address;
                        }
                    }
                }
            }

            return null;
        }

        /********************* Versione usando UdpClient ***************/
        private static void MainUdpClient(string[] args) {
            // This local array hides the static field and lists the groups in the opposite order;
            // it is used only by this method.
            string[] indirizzi = new string[] { "224.5.5.5", "224.4.4.4" };
            // Ricerco il mio indirizzo IP, quello della LAN
            IPAddress ipLocale = RicercaIpHostLAN();
            // If no LAN address was found, ipLocale is null and creating the endpoint throws here,
            // outside the try block.
            IPEndPoint epLocale = new IPEndPoint(ipLocale, 2016);

            Console.WriteLine("Listener avviato su {0}.", ipLocale);
            Console.WriteLine(" In attesa di messaggi sugli indirizzi multicast: ");
            foreach (var indirizzo in indirizzi) {
                Console.Write("{0}:{1}   ", indirizzo, 2016);
            }

            Console.WriteLine();
            try {
                UdpClient udpClient = new UdpClient(epLocale);
                foreach (var indirizzo in indirizzi) {
                    udpClient.JoinMulticastGroup(IPAddress.Parse(indirizzo));
                }

                while (true) {
                    IPEndPoint epMittente = null;
                    // Receive blocks until a datagram arrives; this loop only ends when an
                    // exception leaves it.
                    byte[] buffer = udpClient.Receive(ref epMittente);
                    string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                    Console.WriteLine(text);
                }
            }
            catch (Exception ex) {
                Console.Error.WriteLine("Errore: {0}", ex.Message);
            }
        }

        /****************** Versione usando i Socket*****************/

        // Il metodo RiceviMessaggioSocket restituisce una stringa con il messaggio
        // ricevuto da un certo indirizzo multicast (epMulticast)
        private static string RiceviMessaggioSocket(IPEndPoint epMulticast, IPAddress ipLocale) {
            string risultato;

            // il buffer di ricezione
            var message = new byte[1000];
            // Placeholder that ReceiveFrom overwrites with the sender's address and port.
            EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            try {
                // A new socket joins, receives one datagram and leaves the group on every call;
                // messages sent between calls are not received.
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    // Si aggiunge al gruppo multicast dove si trova l'indirizzo epMulticast.Address
                    var multiCastOption = new MulticastOption(epMulticast.Address, ipLocale);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, multiCastOption);

                    // l'opzione MulticastTimeToLive serve per definire il numero di router da attraversare
                    // di default è impostato a 1
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);

                    //Si associa al socket il classico indirizzo IP che andrebbe bene anche per la ricezione
                    // di pacchetti Unicast
                    socket.Bind(new IPEndPoint(ipLocale, epMulticast.Port));

                    //Si aspetta di ricevere qualcosa. Il pacchetto opportunamente preparto viene salvato dentro
                    // message. Il remoteEP viene impostato con il mittende del messaggio UDP.
                    int ricevuti = socket.ReceiveFrom(message, ref remoteEP);

                    // Conversione da byte a stringa
                    risultato = string.Format("Ricevuto da {0}: {1}", remoteEP, Encoding.UTF8.GetString(message, 0, ricevuti));

                    // viene abbandonato il gruppo multicast
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, multiCastOption);
                }

                // Also reached when the 1000-byte buffer is too small, since that throws and the
                // exception message is returned instead.
                return risultato;
            }
            catch (Exception e) {
                // Errors are returned as text, so a caller cannot tell them apart from a received
                // message.
                risultato = e.Message;
            }

            return risultato;
        }


        public static void Stampa(string msg, IPEndPoint epMittente, IPEndPoint epDestinatario) {
            // cerco l'indice dell'indirizzo di destinazione, usato per mostrare i messaggi
            // in colori diversi
            int index = 0;
            // Match by the address's text form, which must equal the entries of indirizzi exactly
            // as written.
            while (index < indirizzi.Length) {
                if (indirizzi[index].Equals(epDestinatario.Address.ToString())) {
                    // ho trovato l'indirizzo sul quale viene spedito il messaggio
                    break;
                }
                index++;
            }
            // Even index means yellow, odd means red. A destination not in the list leaves index
            // equal to indirizzi.Length (2), so it is printed in yellow like the first group.
            // I due listener stampano da thread diversi: il blocco tiene insieme colore, intestazione e messaggio
            lock (bloccoConsole) {
                Console.ForegroundColor = index % 2 == 0 ? ConsoleColor.Yellow : ConsoleColor.Red;
                Console.WriteLine("Messaggio da {0} a {1}", epMittente, epDestinatario);
                Console.ResetColor();
                Console.WriteLine(msg);
                Console.WriteLine();
            }
        }


        static void Main(string[] args) {
            // Both listeners join their groups on this address (and on Windows bind to it), so it
            // must belong to the adapter the groups arrive on.
            IPAddress ipLocale = UtilityMulticast.RicercaIpHostLAN();

            // gestire con un array i socket
            ArrayList socketUDP = new ArrayList();


            // Creazione dei vari EndPoint per i vari indirizzi multicast
            for (int i = 0; i < indirizzi.Length; i++) {
                IPEndPoint epMulticast = new IPEndPoint(IPAddress.Parse(indirizzi[i]), 2016);
                // Stampa is passed as the callback that prints each message received on this
                // group.
                Socket socket = UtilityMulticast.AvviaListenerUDP(epMulticast, ipLocale, Stampa);

                socketUDP.Add(socket);
                Console.WriteLine("Avviato socket UDP {0}", epMulticast);
            }
            Console.WriteLine();
            Console.WriteLine("Premere INVIO per chiudere i listener");
            Console.WriteLine();

            // Listening continues until Enter is pressed.
            Console.ReadLine();

            // Termino tutti i socket aperti dando  l'opportuno indirizzo EndPoint multicast
            var i2 = 0;
            foreach (Socket socket in socketUDP) {
                // Sockets were added in the same order as indirizzi, so i2 pairs each socket with
                // the group it joined; the list and the array must stay the same length and order.
                IPEndPoint epMulticast = new IPEndPoint(IPAddress.Parse(indirizzi[i2++]), 2016);
                UtilityMulticast.ChiudiListenerUdp(socket, epMulticast, ipLocale);
                Console.WriteLine("Chiuso socket {0}", epMulticast);
            }

            Console.WriteLine();
            Console.WriteLine("Premere INVIO per chiudere l'applicazione");
            Console.ReadLine();
        }
    }
}
