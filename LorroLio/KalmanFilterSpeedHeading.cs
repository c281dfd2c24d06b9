/*
 * Smooths GPS speed and heading with two independent one-value Kalman filters that share the same
 * noise settings and elapsed time. Apply is called once per position, in order. It remembers the
 * last accepted position to measure the time gap, writes the smoothed values into KalmanSpeedKph
 * and KalmanHeading, and returns the same object.
 */
using System;
using LorroLio.DataAccess;

namespace LorroLio
{
    class KalmanFilterSpeedHeading
	{
		readonly double _processNoise;
		readonly double _measurementNoise;

		KalmanState _speedKalmanState;
        KalmanState _headingKalmanState;


		/// <summary>
		/// Fixed noise values. With p at 0 and a one-second gap, p becomes 200 and the gain 200/250
		/// = 0.8, so a speed estimate of 50 meeting a reading of 60 moves to 58 and p drops to 40.
		/// </summary>
		public KalmanFilterSpeedHeading () {
			this._processNoise = 200;
			this._measurementNoise = 50;
		}

		GpsPosition _previousPosition = null;

		/// <summary>
		/// The first position only primes _previousPosition and gets no Kalman values. Later
		/// positions at latitude and longitude 0 are returned unchanged and do not replace it, so
		/// the next gap spans from the last accepted fix.
		/// </summary>
		public GpsPosition Apply(GpsPosition inputMovement) {

			if (_previousPosition == null) {
				_previousPosition = inputMovement;
				return inputMovement;
			}

			// Timestamps are ticks; a zero-tick previous timestamp gives a one-second gap.
			var duration = new DateTime (_previousPosition.Timestamp) != DateTime.MinValue ? 
			                              (TimeSpan.FromTicks (inputMovement.Timestamp).TotalSeconds - TimeSpan.FromTicks (_previousPosition.Timestamp).TotalSeconds) : 1;
            
            if (inputMovement.Latitude == 0 && inputMovement.Longitude == 0) 
                return inputMovement;

            if (this._speedKalmanState == null) {
				this._speedKalmanState = new KalmanState {
					q = this._processNoise,
					r = this._measurementNoise,
					x = inputMovement.SpeedKph,
					p = 0,
				};
			} else {
				//predict
				this._speedKalmanState.p = this._speedKalmanState.p + (this._speedKalmanState.q * duration);
				//measurement update
				this._speedKalmanState.k = this._speedKalmanState.p / (this._speedKalmanState.p + this._speedKalmanState.r);
				this._speedKalmanState.x = this._speedKalmanState.x + (this._speedKalmanState.k * (inputMovement.SpeedKph - this._speedKalmanState.x));
				this._speedKalmanState.p = (1 - this._speedKalmanState.k) * this._speedKalmanState.p;
			}

			if (this._headingKalmanState == null) {
				this._headingKalmanState = new KalmanState {
					q = this._processNoise,
					r = this._measurementNoise,
					x = inputMovement.Heading,
					p = 0,
				};
			} else {
				//predict
				this._headingKalmanState.p = this._headingKalmanState.p + (this._headingKalmanState.q * duration);
				//measurement update
				this._headingKalmanState.k = this._headingKalmanState.p / (this._headingKalmanState.p + this._headingKalmanState.r);
				// The heading's error is taken the short way round (359 to 1 is +2) and the
				// estimate kept within 0..360.
				this._headingKalmanState.x = (this._headingKalmanState.x + (this._headingKalmanState.k * ((inputMovement.Heading - this._headingKalmanState.x + 540) % 360 - 180)) + 360) % 360;
				this._headingKalmanState.p = (1 - this._headingKalmanState.k) * this._headingKalmanState.p;
			}

			// Only the output is floored at 0; a negative estimate stays in the state.
			if (this._speedKalmanState.x > 0) {
				inputMovement.KalmanSpeedKph = this._speedKalmanState.x;
			} else {
				inputMovement.KalmanSpeedKph =       0;
			}

			inputMovement.KalmanHeading =   this._headingKalmanState.x;

			this._previousPosition = inputMovement;

			return inputMovement;
		}


		class KalmanState
		{
			public double q;
			public double r;
			public double p;
			public double k;
			public double x;
		}
	}
}
