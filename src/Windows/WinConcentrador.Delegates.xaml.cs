/*
 * Declares three private delegate types for the window. One takes a Window to close, one reads a
 * named property of a Control and returns it as object, and one writes such a property with a
 * given value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Hiro.Estruturas_de_Dados;
using FensaZo.Classes;
using Operacoes.Classes;

namespace FensaZo.Windows
{
    /// <summary>
    /// Interaction logic for WinConcentrador.xaml
    /// </summary>
    public partial class WinConcentrador : Window
    {
        #region DELEGATES			
        private delegate void CloseJanela(Window objeto);

        private delegate object GetControlValueCallback(Control ctrControl, string strPropName);

        private delegate void SetControlValueCallback(Control ctrControl, string strPropName, Object objPropValue);
        #endregion
    }
}
