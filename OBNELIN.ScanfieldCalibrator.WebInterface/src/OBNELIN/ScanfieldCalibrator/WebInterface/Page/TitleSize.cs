/*
 * Defines six heading sizes, h0 to h5, whose underlying values run 0 to 5 in declaration order.
 */
namespace OBNELIN.ScanfieldCalibrator.WebInterface.Page;

enum TitleSize
{
    h0,h1,h2,h3,h4,h5,

}
