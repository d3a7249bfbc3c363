/*
 * Shows a console menu until 0 is entered, sending a test message to the chosen multicast group on
 * port 2016 through the local address from UtilityMulticast.RicercaIpHostLAN, looked up once
 * before the loop, and showing the result in yellow on the next redraw.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LibreriaMulticast;


namespace InviaMulticast
{
    class TX
    {
        static void Main(string[] args)
        {
            string[] indirizzi = { "224.4.4.4", "224.5.5.5" };
            // Carries the last send's result or error into the next redraw, then is cleared so it
            // shows only once.
            string mex = "";
            int sceltaInt;
            IPAddress localAddr = UtilityMulticast.RicercaIpHostLAN();
            do
            {
                Console.Clear();
                if (!string.IsNullOrEmpty(mex))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine(mex);
                    Console.ResetColor();
                    mex = "";
                }
                else Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Selezionare l'indirizzo multicast a cui inviare un messaggio di test.");
                Console.WriteLine("Il messaggio sarà inviato sull'interfaccia di indirizzo {0}",localAddr);
                Console.WriteLine();
                for (int i = 0; i < indirizzi.Length; i ++)
                    Console.WriteLine("{0,4}. Invia un messaggio a {1}", i+1, indirizzi[i]);
                Console.WriteLine("   0. Uscita");
                Console.WriteLine();
                Console.Write("Scelta: ");
                // Non-numeric input becomes -1, which selects no address and is not 0, so the menu
                // just redraws.
                if (!int.TryParse(Console.ReadLine(), out sceltaInt)) sceltaInt = -1;
                // Menu numbers are 1-based; choice 2 maps to indirizzi[1], 224.5.5.5.
                if (sceltaInt >= 1 && sceltaInt <= indirizzi.Length)
                {
                    IPEndPoint groupEP = new IPEndPoint(IPAddress.Parse(indirizzi[sceltaInt - 1]), 2016);
                    try
                    {
                        mex = UtilityMulticast.InviaMessaggio(groupEP, localAddr);
                    }
                    catch (Exception e)
                    {
                        mex = e.Message;
                    }

                }
            } while (sceltaInt != 0);
        }
    }

}
