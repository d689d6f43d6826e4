namespace Dataglot
{
    /// <summary>
    /// Has distinct names (from Microsoft Press)
    /// </summary>
    public enum OdbcDriver
    {
        /// <summary>
        /// Do not use to create new instances. Sentinel value for valid enum ToString. Use for valid test cases.
        /// </summary>
        None,

        SqlServer,

        MicrosoftOdbcforOracle,

        /* Microsoft Access */
        MicrosoftAccessDriver,
        /// <summary>
        /// German-language name for the Access driver.
        /// </summary>
        MicrosoftAccessTreiber,
        /// <summary>
        /// Portuguese-language name for the Access driver.
        /// </summary>
        DriverdoMicrosoftAccess,

        /* dBase */
        MicrosoftdBaseDriver,
        MicrosoftdBaseTreiber,
        DriverdoMicrosoftdBase,

        /* Microsoft Excel Driver: */
        MicrosoftExcelDriver,
        MicrosoftExcelTreiber,
        DriverdoMicrosoftExcel,

        /* Microsoft Paradox */
        MicrosoftParadoxDriver,
        MicrosoftParadoxTreiber,
        DriverdoMicrosoftParadox,

        /* Microsoft Text */
        MicrosoftTextDriver,
        MicrosoftTextTreiber,
        /// <summary>
        /// Portuguese name of the Text driver, worded unlike the other Portuguese names.
        /// </summary>
        DriverdaMicrosoftparaarquivostexto,

        /* Microsoft Visual FoxPro */
        MicrosoftVisualFoxProDriver,
        /// <summary>
        /// FoxPro variants listed alongside the Visual FoxPro driver name.
        /// </summary>
        MicrosoftFoxProVfpDriver,
        MicrosoftdBaseVfpDriver,
        MicrosoftVisualFoxProTreiber,
        DriverparaoMicrosoftVisualFoxPro,

        /// <summary>
        /// Native client drivers, distinct from the plain SqlServer value.
        /// </summary>
        SqlNativeClient,
        SqlServerNativeClient110,
    }
}
