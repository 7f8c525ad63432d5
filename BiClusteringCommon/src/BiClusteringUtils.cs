/*
 * Sends a message to another program over TCP and builds comparison matrices between two lists of
 * biclusters. SendTCPMessage turns the message into bytes with BinaryFormatter and hands them to
 * TCPModule. GetCostMatrixForBiclusters fills a matrix with one score for every pair of
 * biclusters, using Bicluster's comparison methods. BiclusteringTask.PostProcessingTask uses that
 * matrix to match found biclusters to expected ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Common;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace BiClusteringCommon
{
    public class BiClusteringUtils
    {
        /// <summary>
        /// Inform other program thate task is finish
        /// </summary>
        public static long SendTCPMessage(MessageValue msq, String DestAddr, int port)
        {
            // Serialize data
            Byte[] data;
            // BinaryFormatter throws a SerializationException unless the message type and
            // everything it references are marked [Serializable].
            IFormatter iformatter = new BinaryFormatter();
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                iformatter.Serialize(stream, msq);
                data = stream.ToArray();
            }
            // The bytes are copied out of the stream before it is disposed, so they are still
            // valid when sent here.
            TCPModule.SendCustomData(data, DestAddr, port);
            // The return value is the size of the serialized payload, not a count of bytes
            // confirmed as sent.
            return data.Length;
        }


        /// <summary>
        /// Rows follow the original list and columns follow the computed list. For example, 2
        /// expected and 3 computed biclusters give a 2×3 matrix where cell [i,j] scores original i
        /// against computed j.
        /// </summary>
        public static double[,] GetCostMatrixForBiclusters(List<Bicluster> orginal ,List<Bicluster> computed,BiclusterCompareMode mode, SimilarityMethods SimMethod)
        {
            double[,] CostMatrix = new double[orginal.Count, computed.Count];

            // i is the row and j is the column. j moves forward with every write and goes back to
            // zero after each row.
            int i = 0, j = 0;

            foreach (var itemF in orginal)
            {
                foreach (var itemS in  computed)
                {
                    try
                    {
                        // If the mode matches none of these cases, the cell keeps its default
                        // value of 0, but j still does not advance. The following scores in that
                        // row then land one column earlier.
                        switch (mode)
                        {
                            case BiclusterCompareMode.Both:
                                CostMatrix[i, j++] = itemF.Compare(itemS, SimMethod);
                                break;
                            case BiclusterCompareMode.First:
                                CostMatrix[i, j++] = itemF.CompareFirst(itemS, (int)SimMethod);
                                break;
                            case BiclusterCompareMode.Second:
                                CostMatrix[i, j++] = itemF.CompareSecond(itemS,(int)SimMethod);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        
                        
                        Logger.Log("Error in comparing Biclusters: " + ex.Message,LogTypes.Error,"Log.txt");
                        // The failure is written to Log.txt and then thrown again as a plain
                        // Exception with the same message, so the matrix is never returned
                        // half-filled.
                        throw new Exception("Error in comparing Biclusters: " + ex.Message);
                    }


                    
                }
                i++;
                j = 0;
            }
          
            return CostMatrix;
        }

   }
}
