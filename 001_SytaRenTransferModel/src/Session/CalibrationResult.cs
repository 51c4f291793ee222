using SytaRen.Utilities.Extensions;
using Newtonsoft.Json;
using System.Text;

namespace SytaRen.TransferModel.Session {
  /// <summary>
  /// Calibration result details.
  /// </summary>
  public class CalibrationResult {
    #region Properties

    /// <summary>
    /// Gets or sets the information whether the calibration was successful or/and accepted by the user.
    /// </summary>
    /// <value><c>true</c> if calibration was successful; otherwise, <c>false</c>.</value>
    [JsonProperty(PropertyName="success")]
    public bool WasSuccess { get; set; }

    /// <summary>
    /// Gets or sets the calibration result score.
    /// </summary>
    /// <value>The calibration result accuracy score in range 0 (bad) - 1 (excellent).</value>
    [JsonProperty(PropertyName="score")]
    public float Score { get; set; }

    /// <summary>
    /// Gets or sets the stars number giving real-time calibration quality feedback to the user.
    /// </summary>
    /// <value>The stars number showed for the calibration - quality feedback.</value>
    [JsonProperty(PropertyName="stars")]
    public int Stars { get; set; }
    /// <summary>
    /// Gets or sets the point accuracity scores.
    /// </summary>
    /// <value>The point accuracies.</value>
    [JsonProperty(PropertyName="accuracy")]
    public Point[] PointAccuracies { get; set; }
    /// <summary>
    /// Gets or sets the head distance from the screen measured during the calibration.
    /// </summary>
    /// <value>The human-screen head distance measured during calibration.</value>
    [JsonProperty(PropertyName="eyeDist")]
    public float EyeDistance { get; set; }
    /// <summary>
    /// Gets or sets the screen size set during the calibration.
    /// </summary>
    /// <value>The size of the screen.</value>
    [JsonProperty(PropertyName="screen")]
    public Basic.JsonVector2 ScreenSize { get; set; }

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="SytaRen.TransferModel.Session.CalibrationResult"/> class.
    /// </summary>
    public CalibrationResult () {
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents the current <see cref="SytaRen.TransferModel.Session.CalibrationResult"/>.
    /// </summary>
    /// <returns>A <see cref="System.String"/> that represents the current <see cref="SytaRen.TransferModel.Session.CalibrationResult"/>.</returns>
    public override string ToString () {
      // Each field goes on its own line after a header line.
      var builder = new StringBuilder();
      builder.Append("CalibrationResult:\n");
      builder.Append("WasSuccess=");
      builder.Append(WasSuccess);
      builder.Append("\nScore=");
      builder.Append(Score);
      builder.Append("\nStars=");
      builder.Append(Stars);
      builder.Append("\nPointAccuracies=[");
      // PointAccuracies has no default value, so this line relies on BuildString handling a null
      // array.
      builder.Append(PointAccuracies.BuildString(", "));
      builder.Append("]\nEyeDistance=");
      builder.Append(EyeDistance);
      builder.Append("\nScreenSize=");
      // Append calls ScreenSize.ToString(), so a null vector appends nothing.
      builder.Append(ScreenSize);
      return builder.ToString();
    }

    /// <summary>
    /// Represents a point of the calibration screen showing score of the accuracy of this point's registration.
    /// </summary>
    public class Point {
      #region Properties

      /// <summary>
      /// Gets or sets the point calibration accuracy.
      /// </summary>
      /// <value>The point accuracy - calibration quality.</value>
      /// <remarks>The score on range 0 (worst) - 1 (ideal) calculated at server side.</remarks>
      [JsonProperty(PropertyName="accuracy")]
      public float Accuracy { get; set; }

      /// <summary>
      /// Gets or sets the coordinates of the point on the display.
      /// </summary>
      /// <value>The coordinates.</value>
      [JsonProperty(PropertyName="coords")]
      public Basic.JsonVector2 Coordinates { get; set; }

      #endregion

      /// <summary>
      /// Initializes a new instance of the <see cref="SytaRen.TransferModel.Session.CalibrationResult.Point"/> class.
      /// </summary>
      /// <param name="coords">Coordinates of the point.</param>
      /// <param name="accuracy">Accuracy of the point.</param>
      public Point(Basic.JsonVector2 coords, float accuracy) {
        // There is no parameterless constructor, so JSON deserialization must pass coords and
        // accuracy into this constructor by parameter name.
        this.Coordinates = coords;
        this.Accuracy = accuracy;
      }

      /// <summary>
      /// Returns a <see cref="System.String"/> that represents the current <see cref="SytaRen.TransferModel.Session.CalibrationResult.Point"/>.
      /// </summary>
      /// <returns>A <see cref="System.String"/> that represents the current <see cref="SytaRen.TransferModel.Session.CalibrationResult.Point"/>.</returns>
      public override string ToString () {
        // Coordinates may be null, and string.Format prints that as an empty field.
        return string.Format("Point[Coords={0}, Accuracy={1}]", 
          this.Coordinates, this.Accuracy);
      }
    }

  }
}
