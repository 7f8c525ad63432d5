/*
 * Shows and edits the tuning parameters of one search method. The constructor copies each incoming
 * (parameter, value) pair into its control. It then disables every control and re-enables only
 * those the given method uses. When the window closes by any route, Window_Closing empties the
 * same list the caller passed in and refills it with all four current values, so the caller reads
 * the edits from that list afterwards. The two translate helpers convert between stored
 * extraction-method numbers and combo box positions in both directions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AspectAnalyzerCommon;
using Fenestra;
using AspectAnalyzerDesktop.Forms;
using BiClusteringCommon;

namespace AspectAnalyzerDesktop.Forms
{
    /// <summary>
    /// Interaction logic for TuneMethodForm.xaml
    /// </summary>
    public partial class TuneMethodForm : Window
    {
        /// <summary>
        /// Static, so every instance shares it: true from construction until Window_Closing runs.
        /// </summary>
        public static bool FormActive = false;

        private Methods method;
        
        
        /// <summary>
        /// Holds the caller's own list object, so the Clear and Add calls at close change the list
        /// the caller still holds.
        /// </summary>
        public List<Tuple<MethodsParameters, object>>  Params { get; private set; }
        
        public TuneMethodForm(Methods method, string MethodStr, List<Tuple<MethodsParameters, object>> Params)
        {
            // Controls are created here, so this must come before any use of the text boxes, combo
            // box or check box below.
            this.InitializeComponent();
            FormActive = true;

            lblMethod.Content = string.Format("Method: {0}", MethodStr);
            
            
            this.Params = Params;
            this.method = method;

            // Parameters not in the switch are ignored; if a parameter appears twice, the later
            // entry wins.
            foreach (var p in Params)
            {
                switch(p.Item1)
                {
                    case MethodsParameters.MaxMunberOfSteps:                        
                        txtNumOfSteps.Text = p.Item2.ToString();
                        break;

                    case MethodsParameters.ExtractionMethod:
                        // Convert.ToInt32 accepts either an int or a numeric string, e.g. the int
                        // stored here at the last close.
                        cmbxExtraction.SelectedIndex = TranslateExtractionMethodToSelectedIndex(Convert.ToInt32(p.Item2));
                        break;

                    case MethodsParameters.Multithreading:
                        chbMulti.IsChecked = Convert.ToBoolean(p.Item2);
                        break;

                    case MethodsParameters.Theta:
                        txtTheta.Text = p.Item2.ToString();
                        break;
                }
            }

            // Starting from all disabled means a method missing from the switch below leaves every
            // control read-only; the values filled in above stay visible.
            txtNumOfSteps.IsEnabled = false;
            cmbxExtraction.IsEnabled = false;
            chbMulti.IsEnabled = false;
            txtTheta.IsEnabled = false;


            switch (method)
            { 
                case Methods.PLSA:
                case Methods.KULLBACK_LIEBER:
                case Methods.LEAST_SQUARE_ERROR:
                case Methods.FABIA:
                    
                    txtNumOfSteps.IsEnabled = true;
                    cmbxExtraction.IsEnabled = true;
                   

                    break;

                case Methods.NonSmooth_KULLBACK_LIEBER:
                    
                    txtNumOfSteps.IsEnabled = true;
                    cmbxExtraction.IsEnabled = true;
                    txtTheta.IsEnabled = true;


                    break;

                case Methods.TRICLUSTERING:
                    chbMulti.IsEnabled = true;
                    break;


            }

      
         
        }

        /// <summary>
        /// Runs for the Save button and for any other close alike. All four entries are written
        /// whatever the method. The two text boxes are stored as raw strings without parsing, e.g.
        /// MaxMunberOfSteps becomes "10" rather than 10.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Params.Clear();
            
            Params.Add(new Tuple<MethodsParameters, object>(MethodsParameters.MaxMunberOfSteps,txtNumOfSteps.Text));
            Params.Add(new Tuple<MethodsParameters, object>(MethodsParameters.ExtractionMethod, TranslateSelectedIndexToExtractionMethod(cmbxExtraction.SelectedIndex)));
            // IsChecked is a nullable bool, so the stored object is a boxed bool or null.
            Params.Add(new Tuple<MethodsParameters, object>(MethodsParameters.Multithreading, chbMulti.IsChecked));
            Params.Add(new Tuple<MethodsParameters, object>(MethodsParameters.Theta, txtTheta.Text));

            FormActive = false;
        }



        /// <summary>
        /// The order of cases must match the combo box items in the XAML. Any number not listed
        /// falls back to index 1, the Basic item; e.g. 3 gives 0 and 9 gives 1.
        /// </summary>
        private int TranslateExtractionMethodToSelectedIndex(int ExtractionMethod)
        {
            int res = 1;

            switch (ExtractionMethod)
            { 
                case (int)ExtractingMethod.Zero: //MaximalField
                    res = 0;
                    break;

                case (int)ExtractingMethod.Average://Basic
                    res = 1;
                    break;
                case (int)ExtractingMethod.Avg_plus_1_STD://BasicWithConstantPermittedErrors
                    res = 2;
                    break;
                case (int)ExtractingMethod.Avg_plus_2_STD://BasicWithPermittedRowandColErrors
                    res = 3;
                    break;
                case (int)ExtractingMethod.Avg_plus_3_STD://CalculateAverageForEachColumnAndRow
                    res = 4;
                    break;
                case (int)ExtractingMethod.Quadrille://PermittedErrorsFactor
                    res = 5;
                    break;
            }



            return res;
        }
        /// <summary>
        /// Inverse of the method above, using the ExtractingMethod enum values. An index of -1
        /// (nothing selected) or any other unlisted index returns 0.
        /// </summary>
        private int TranslateSelectedIndexToExtractionMethod(int SelectedIndex)
        {            
            int res = 0;

            switch (SelectedIndex)
            {
                case 0://MaximalField
                    res = ((int)ExtractingMethod.Zero);
                    break;

                case 1://Basic
                    res = ((int)ExtractingMethod.Average);                                
                    break;
                case 2://BasicWithConstantPermittedErrors
                    res = ((int)ExtractingMethod.Avg_plus_1_STD);                    
                    break;
                case 3://BasicWithPermittedRowandColErrors
                    res = ((int)ExtractingMethod.Avg_plus_2_STD);                
                    break;
                case 4://CalculateAverageForEachColumnAndRow
                    res = ((int)ExtractingMethod.Avg_plus_3_STD);                  
                    break;
                case 5://PermittedErrorsFactor
                    res = ((int)ExtractingMethod.Quadrille);                
                    break;
            }

            return res;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


    }
}
