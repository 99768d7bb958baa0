namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// 条码格式枚举
/// </summary>
public enum BarcodeFormat
{
    /// <summary>QR码（快速响应码）</summary>
    QR_CODE,
    /// <summary>Aztec 码（紧凑二维码）</summary>
    AZTEC,
    /// <summary>Data Matrix ECC 000-140 码</summary>
    DATA_MATRIX_ECC_000_140,
    /// <summary>Data Matrix ECC 200 码（通用）</summary>
    DATA_MATRIX_ECC_200,
    /// <summary>PDF-417 码（国际通用证件码）</summary>
    PDF_417,
    /// <summary>PDF-417 截断码</summary>
    PDF_417_TRUNCATED,
    /// <summary>Micro PDF-417 微型 PDF 码</summary>
    MICRO_PDF_417,
    /// <summary>Micro QR 微型 QR 码</summary>
    MICRO_QR_CODE,
    /// <summary>MaxiCode（快递包裹码）</summary>
    MAXI_CODE,
    /// <summary>Code 128 码（自动模式）</summary>
    CODE_128,
    /// <summary>EAN-13 码（欧洲商品条码）</summary>
    EAN_13,
    /// <summary>EAN-8 码（欧洲简化条码）</summary>
    EAN_8,
    /// <summary>UPC-A 码（美国商品条码）</summary>
    UPC_A,
    /// <summary>UPC-E 码（压缩版商品条码）</summary>
    UPC_E,
    /// <summary>ITF 码（交错物流码）</summary>
    ITF,
    /// <summary>Codabar 码（医疗/库存标签条码）</summary>
    CODABAR,
    /// <summary>Code 39 码（工业/汽修/电子标签码）</summary>
    CODE_39,
    /// <summary>Code 93 码（快递面单标签码）</summary>
    CODE_93,
    /// <summary>MSI 码（货架打印标签条码）</summary>
    MSI,
    /// <summary>Plessey 码（古老但稳定的条码协议）</summary>
    PLESSEY,
    /// <summary>Code 25 码（物流 Code 25）</summary>
    CODE_25,
    /// <summary>FIM（邮箱分选码）</summary>
    FIM,
    /// <summary>EAN-128 码（物流/零售扩展格式条码）</summary>
    EAN_128,
    /// <summary>UCC-128 码（零售编码协议）</summary>
    UCC_128,
    /// <summary>EAN-13 带 2 位增补条</summary>
    EAN_13_PLUS_2,
    /// <summary>EAN-13 带 5 位增补条</summary>
    EAN_13_PLUS_5,
    /// <summary>EAN-8 带 2 位增补条</summary>
    EAN_8_PLUS_2,
    /// <summary>EAN-8 带 5 位增补条</summary>
    EAN_8_PLUS_5,
    /// <summary>UPC-A 带 2 位增补条</summary>
    UPC_A_PLUS_2,
    /// <summary>UPC-A 带 5 位增补条</summary>
    UPC_A_PLUS_5,
    /// <summary>UPC-E 带 2 位增补条</summary>
    UPC_E_PLUS_2,
    /// <summary>UPC-E 带 5 位增补条</summary>
    UPC_E_PLUS_5,
    /// <summary>用户定义条码</summary>
    USERDEFINE,
    /// <summary>Code 128 A类（大写字母和控制字符）</summary>
    CODE_128_A,
    /// <summary>Code 128 B类（小写字母和特殊字符）</summary>
    CODE_128_B,
    /// <summary>Code 128 C类（纯数字，压缩模式）</summary>
    CODE_128_C,
    /// <summary>美国邮政邮编编码 (POSTNET)</summary>
    US_POSTNET,
    /// <summary>QR 码 Model A</summary>
    QR_CODE_MODEL_A,
    /// <summary>Matrix 2 of 5 码</summary>
    MATRIX_2_OF_5,
    /// <summary>Code 11 码</summary>
    CODE_11,
    /// <summary>Code 49 码</summary>
    CODE_49,
    /// <summary>Deutsche Post Leitcode</summary>
    DP_LEITCODE,
    /// <summary>Deutsche Post Identcode</summary>
    DP_IDENTCODE,
    /// <summary>rMQR 码（矩形微型 QR 码）</summary>
    RMQR_CODE,
    // Symbologies that only the text content page and the code settings dialog list.
    AztecCompact,
    AztecRune,
    Code128AB,
    Code128D,
    Code16K,
    Code39ASCII,
    CodeOne,
    DotCode,
    GridMatrix,
    GS1DataBarExpanded,
    GS1DataBarOmni,
    GS1DataBarStacked,
    GS1Databar14,
    GS1Databar14Stacked,
    HanXin,
    Industrial2of5,
    NEC2of5,
    OneCode,
    PostbarCBC,
    UltraCode,
    UpnQR,
    // Other names the code dialogs and the format label converter use.
    QRCode = QR_CODE,
    QRCodeModelA = QR_CODE_MODEL_A,
    DataMatrixEcc200 = DATA_MATRIX_ECC_200,
    DataMatrixEcc000_140 = DATA_MATRIX_ECC_000_140,
    UserDefine = USERDEFINE,
    Pdf417 = PDF_417,
    Pdf417Truncated = PDF_417_TRUNCATED,
    MicroPdf417 = MICRO_PDF_417,
    MicroQRCode = MICRO_QR_CODE,
    MaxiCode = MAXI_CODE,
    Code128 = CODE_128,
    CODE128 = CODE_128,
    CODE128A = CODE_128_A,
    Code128B = CODE_128_B,
    CODE128B = CODE_128_B,
    Code128C = CODE_128_C,
    CODE128C = CODE_128_C,
    CODE39 = CODE_39,
    Code93 = CODE_93,
    CODE93 = CODE_93,
    GS1_128 = EAN_128,
    UPCDataBlock = UCC_128,
    EAN13 = EAN_13,
    EAN8 = EAN_8,
    UPCA = UPC_A,
    Code25 = CODE_25,
    CodaBar = CODABAR,
    POSTNET = US_POSTNET,
    Matrix2Of5 = MATRIX_2_OF_5,
    Code11 = CODE_11,
    Code49 = CODE_49,
    DPLEIT = DP_LEITCODE,
    DPIdentCode = DP_IDENTCODE,
    RMQRCode = RMQR_CODE,
    // The names the text content page's format lists use.
    Aztec = AZTEC,
    AztecCode = AZTEC,
    AztecRunes = AztecRune,
    HanXinCode = HanXin,
    DataMatrix = DATA_MATRIX_ECC_200,
    PDF417 = PDF_417,
    PDF417Truncated = PDF_417_TRUNCATED,
    MicroPDF417 = MICRO_PDF_417,
    MicroQR = MICRO_QR_CODE,
    Codabar = CODABAR,
    Code39 = CODE_39,
    Interleaved2of5 = ITF,
    Matrix2of5 = MATRIX_2_OF_5,
    UPCE = UPC_E,
    EAN13Plus2 = EAN_13_PLUS_2,
    EAN13Plus5 = EAN_13_PLUS_5,
    EAN8Plus2 = EAN_8_PLUS_2,
    EAN8Plus5 = EAN_8_PLUS_5,
    UPCAPlus2 = UPC_A_PLUS_2,
    UPCAPlus5 = UPC_A_PLUS_5,
    UPCEPlus2 = UPC_E_PLUS_2,
    UPCEPlus5 = UPC_E_PLUS_5,
}
