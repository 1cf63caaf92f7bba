using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace GameWork
{
	/// <summary>
	/// These are various bits of useful math that aren't part of every framework:
	/// 1. Random numbers (deterministic and nondeterministic)
	/// 2. Basic numerical functions like clamping, lerp, various normalizing methods, etc.
	/// 3. Projectile calculations like solving quadratics and necessary initial speeds.
	/// </summary>
	public static class MiscMath
	{
		// Random numbers
		private static System.Threading.Mutex RandomGeneratorMutex = new System.Threading.Mutex();

		private static int _DeterministicRandomSeed = DefaultDeterminsticRandomSeed;
		private const int DefaultDeterminsticRandomSeed = 12345;
		/// <summary>
		/// If you called the DeterministicRand methods without setting the seed,
		/// then DeterministicRand() == DeterministicRand() and DeterministicRand(10) == DeterministicRand(10).
		/// If you have already initializd the seed to seedA, and now you want to do a bunch of DeterministicRands
		/// preceeded by a setting of the seed to the seedB, but afterwards you want to just forget about seedB and get
		/// back to what the random sequence would've been like had you kept to the original seedA, then
		/// NonDeterministicRand the new seedB to a variable seed, take a copy of our current seed, set our current seed
		/// to this new seedB, do all your DeterministicRand()ing, then set it back to our original seed.
		/// </summary>
		public static int DeterministicRandomSeed
		{
			get
			{
				return _DeterministicRandomSeed;
			}
			set
			{
				_DeterministicRandomSeed = value;
			}
		}

		public static System.Random DeterministicRandomNumberGenerator = new System.Random(DefaultDeterminsticRandomSeed);
		public static System.Random NonDeterministicRandomNumberGenerator = new System.Random();

		public static void InitRandomNumberGenerators()
		{
			NonDeterministicRandomNumberGenerator = new System.Random();
			// Rebuilds the deterministic generator from the stored seed, restarting its sequence;
			// setting DeterministicRandomSeed only takes effect after this call or
			// ChooseRandomSeeds.
			DeterministicRandomNumberGenerator = new System.Random(DeterministicRandomSeed);
		}

		public static void ChooseRandomSeeds()
		{
			long ticks = DateTime.Now.Ticks;
			// The low part of the tick count becomes the deterministic seed and is logged, so a
			// run can be replayed by setting DeterministicRandomSeed to the logged value.
			uint lowerBits = (uint)(ticks % 0xffffffff);
			uint upperBits = (uint)(ticks >> 32);
			uint seedA = lowerBits;
			// XOR with the high 32 bits makes the non-deterministic seed differ from the
			// deterministic one.
			uint seedB = lowerBits ^ upperBits;

			Logger.Log("Deterministic random seed: " + seedA);
			Logger.Log("Non-deterministic random seed: " + seedB);

			// The int cast can give a negative seed, which System.Random accepts.
			DeterministicRandomSeed = (int)seedA;
			// Assigning the seed does not reseed the generator by itself, so a new generator is
			// built here.
			DeterministicRandomNumberGenerator = new System.Random(DeterministicRandomSeed);
			NonDeterministicRandomNumberGenerator = new System.Random((int)seedB);
		}
		
		public static int DeterministicRand()
		{
			// Every generator call takes the same mutex, because System.Random is not safe to
			// share between threads and its state can be corrupted by concurrent Next calls.
			RandomGeneratorMutex.WaitOne();
			int result = DeterministicRandomNumberGenerator.Next();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		/// <summary>
		/// Returns an int in [0, max)
		/// </summary>
		/// <param name="max"></param>
		/// <returns></returns>
		public static int DeterministicRand(int max)
		{
			RandomGeneratorMutex.WaitOne();
			// Next() is never negative, so the result is in [0, max) for positive max; a max of
			// zero throws DivideByZeroException.
			int result = DeterministicRandomNumberGenerator.Next() % max;
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		/// <summary>
		/// Returns a double in [0, 1)
		/// </summary>
		/// <returns></returns>
		public static double DeterministicRandDouble()
		{
			RandomGeneratorMutex.WaitOne();
			double result = DeterministicRandomNumberGenerator.NextDouble();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		public static double DeterministicRandDouble(double min, double max)
		{
			RandomGeneratorMutex.WaitOne();
			// Gives a value in [min, max); if min > max the range is negative and the result falls
			// in (max, min].
			double range = max - min;
			double result = min + range * DeterministicRandomNumberGenerator.NextDouble();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		// The non-deterministic guys don't really need to be protected by a mutex, but I don't 
		// see the point in having the system thrash behind my back and I can't think of a good
		// need to use multiple random number generators in different threads at the same time.

		public static int NonDeterministicRand()
		{
			RandomGeneratorMutex.WaitOne();
			int result = NonDeterministicRandomNumberGenerator.Next();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		/// <summary>
		/// Returns an int in [0, max)
		/// </summary>
		/// <param name="max"></param>
		/// <returns></returns>
		public static int NonDeterministicRand(int max)
		{
			RandomGeneratorMutex.WaitOne();
			int result = NonDeterministicRandomNumberGenerator.Next() % max;
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		/// <summary>
		/// Returns a double in [0, 1)
		/// </summary>
		/// <returns></returns>
		public static double NonDeterministicRandDouble()
		{
			RandomGeneratorMutex.WaitOne();
			double result = NonDeterministicRandomNumberGenerator.NextDouble();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		public static double NonDeterministicRandDouble(double min, double max)
		{
			RandomGeneratorMutex.WaitOne();
			double range = max - min;
			double result = min + range * NonDeterministicRandomNumberGenerator.NextDouble();
			RandomGeneratorMutex.ReleaseMutex();
			return result;
		}

		// For when you don't want to update your game.
		private static GameTime _ZeroGameTime = new GameTime(new TimeSpan(0, 0, 0, 0, 0), new TimeSpan(0, 0, 0, 0, 0));
		/// <summary>
		/// A GameTime with zero elapsed time, so an update can run without advancing anything.
		/// </summary>
		public static GameTime ZeroGameTime { get { return _ZeroGameTime; } }

		private static GameTime _MinisculeGameTime = new GameTime(new TimeSpan(0, 0, 0, 0, 1), new TimeSpan(0, 0, 0, 0, 1));
		/// <summary>
		/// A GameTime of one millisecond, for updates that need a nonzero step.
		/// </summary>
		public static GameTime MinisculeGameTime { get { return _MinisculeGameTime; } }

		// Numerical functions

		/// <summary>
		/// Hey there! Why are you using this instead of math.min(math.max(value, min), max)?
		/// Because profiling reveals I was calling MathHelper.Clamp a crapton, so even though
		/// it probably will get inlined, I'm gonna do this anyway and hope it's faster.
		/// </summary>
		/// <param name="value">value to clamp</param>
		/// <param name="min">min value, use anything IComparable (ints, doubles, etc).</param>
		/// <param name="max">max value</param>
		/// <returns></returns>
		public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
		{
			T result = value;
			// If min is greater than max, any value below min returns min, so the result can
			// exceed max.
			if (value.CompareTo(min) < 0)
				result = min;
			else if (value.CompareTo(max) > 0)
				result = max;
			return result;
		}

		public static float Lerp(float a, float b, float percent)
		{
			// percent is not clamped; values outside [0, 1] extrapolate beyond a and b.
			return a + (b - a) * percent;
		}

		public static double Lerp(double a, double b, double percent)
		{
			return a + (b - a) * percent;
		}

		public static Vector2 ClampSpeed(Vector2 v, float maxSpeed)
		{
			float speedSq = v.LengthSquared();
			// Compares squared lengths to skip a square root when no clamp is needed; a speed of 5
			// with maxSpeed 3 scales the vector by 0.6.
			if (speedSq > maxSpeed * maxSpeed)
				return v * ((float)(maxSpeed / Math.Sqrt(speedSq)));
			return v;
		}

		public static Vector3 ClampSpeed(Vector3 v, float maxSpeed)
		{
			float speedSq = v.LengthSquared();
			if (speedSq > maxSpeed * maxSpeed)
				return v * ((float)(maxSpeed / Math.Sqrt(speedSq)));
			return v;
		}

		public static Vector2 OrthoNormalize(Vector2 orthoNormalizee, Vector2 referenceAxis)
		{
			float projection = Vector2.Dot(orthoNormalizee, referenceAxis);
			// Subtracting the projection only removes the parallel part when referenceAxis is unit
			// length.
			Vector2 newOrthoNormalizee = orthoNormalizee - projection * referenceAxis;
			float len = newOrthoNormalizee.LengthSquared();
			// If orthoNormalizee is parallel to the axis the remainder is zero and is returned
			// unnormalized as the zero vector.
			if (len != 0.0f)
				newOrthoNormalizee *= (float)(1.0 / Math.Sqrt(len));
			return newOrthoNormalizee;
		}

		public static Vector2 OrthoNormalize(Vector2 orthoNormalizee, Vector3 referenceAxis)
		{
			// Only the X and Y of the 3D axis are used; Z is dropped before projecting.
			Vector2 clippedReferenceAxis = new Vector2(referenceAxis.X, referenceAxis.Y);
			float projection = Vector2.Dot(orthoNormalizee, clippedReferenceAxis);
			Vector2 newOrthoNormalizee = orthoNormalizee - projection * clippedReferenceAxis;
			float len = newOrthoNormalizee.LengthSquared();
			if (len != 0.0f)
				newOrthoNormalizee *= (float)(1.0 / Math.Sqrt(len));
			return newOrthoNormalizee;
		}

		public static Vector3 OrthoNormalize(Vector3 orthoNormalizee, Vector3 referenceAxis)
		{
			float projection = Vector3.Dot(orthoNormalizee, referenceAxis);
			Vector3 newOrthoNormalizee = orthoNormalizee - projection * referenceAxis;
			float len = newOrthoNormalizee.LengthSquared();
			if (len != 0.0f)
				newOrthoNormalizee *= (float)(1.0 / Math.Sqrt(len));
			return newOrthoNormalizee;
		}

		public static bool IsFinite(double a)
		{
			return (!double.IsNaN(a) && !double.IsInfinity(a));
		}

		public static bool IsFinite(float a)
		{
			return (!float.IsNaN(a) && !float.IsInfinity(a));
		}

		public static bool IsFinite(Vector2 v)
		{
			return IsFinite(v.X) && IsFinite(v.Y);
		}

		public static bool IsFinite(Vector3 v)
		{
			return IsFinite(v.X) && IsFinite(v.Y) && IsFinite(v.Z);
		}

		public static bool IsFinite(Matrix m)
		{
			return IsFinite(m.M11) && IsFinite(m.M12) && IsFinite(m.M13) && IsFinite(m.M14) &&
				   IsFinite(m.M21) && IsFinite(m.M22) && IsFinite(m.M23) && IsFinite(m.M24) &&
				   IsFinite(m.M31) && IsFinite(m.M32) && IsFinite(m.M33) && IsFinite(m.M34) &&
				   IsFinite(m.M41) && IsFinite(m.M42) && IsFinite(m.M43) && IsFinite(m.M44);
		}

		public static void SolveQuadratic_BothAnswers(double a, double b, double c, out float solution0, out float solution1)
		{
			// A negative discriminant corresponds to imaginary sol'ns, which doesn't make sense.
			// A zero a corresponds to one sol'n, which I don't want to deal with.
			double denom = 2.0f * a;
			double radicand = b * b - 4.0f * a * c;
			// float.MaxValue in both outputs marks no usable root, either because a is zero or
			// because the roots are complex.
			if (denom == 0 || radicand < 0)
			{
				solution0 = float.MaxValue;
				solution1 = float.MaxValue;
				return;
			}

			double root = Math.Sqrt(radicand);
			double num1 = -b + root;
			double num2 = -b - root;

			// This could be solved by using "doubles" instead of floats
			// But I only care about the range of "floats" and don't want
			// to deal with storing or returning doubles.
			solution0 = (float)(num1 / denom);
			solution1 = (float)(num2 / denom);
		}

		public static float SolveQuadratic(double a, double b, double c, float min = 0.0f, float max = 1.0f)
		{
			float solution0, solution1;
			SolveQuadratic_BothAnswers(a, b, c, out solution0, out solution1);
			// Of the two roots, returns the smaller one lying in [min, max], or positive infinity
			// when neither does; the float.MaxValue marker lands outside any range whose max is
			// below it.
			if (solution0 < min || solution0 > max)
			{
				if (solution1 >= min && solution1 <= max)
					return solution1;
				return float.PositiveInfinity;
			}
			else if (solution1 < min || solution1 > max)
			{
				return solution0;
			}
			return Math.Min(solution0, solution1);
		}

		// Given a height above ground from which we want our projectile to be able to "fall from rest"
		// without exceeding the given arcHeight, what should its initial upward speed be?
		public static float ComputeNecessaryInitialSpeed(float arcHeight, float gravity)
		{
			// Equals sqrt(2 * gravity * arcHeight): the upward speed needed to rise exactly
			// arcHeight, for example arcHeight 5 and gravity 10 give 10. gravity must be positive
			// and arcHeight non-negative, or the result is NaN.
			return (float)(gravity * Math.Sqrt(2 * arcHeight / gravity));
		}

		/// <summary>
		/// Keeps the point farthest along dir, as in a support-point search; start
		/// currentMaxProjection at float.MinValue or negative infinity so the first point is
		/// accepted. Ties keep the earlier point.
		/// </summary>
		public static void UpdateMaximalPoint(ref float currentMaxProjection, ref Vector3 currentMaximalPoint, ref Vector3 dir, ref Vector3 testPoint)
		{
			float projection = Vector3.Dot(dir, testPoint);
			if (projection > currentMaxProjection)
			{
				currentMaxProjection = projection;
				currentMaximalPoint = testPoint;
			}
		}

		public static float ConstrainChange(float current, float target, float currentSpeed, float maxSpeed, float maxAcceleration, float deltaTime)
		{
			// Constrain the move to be at most maxSpeed * deltaTime in magnitude.
			float moveDist = target - current;
			// Keeps the sign of the requested move but caps its size at maxSpeed * deltaTime, so a
			// target 5 away with maxSpeed 2 and deltaTime 1 gives a move of 2; a zero difference
			// gives zero because Math.Sign(0) is 0.
			moveDist = Math.Min(Math.Abs(moveDist), maxSpeed * deltaTime) * Math.Sign(moveDist);

			// Constrain the acceleration given the current speed by checking how much
			// the speed would have changed if you moved now.
			float targetSpeed = moveDist / Math.Max(deltaTime, 0.0001f);
			// Speed may change by at most maxAcceleration * deltaTime per call, for example 10 *
			// 0.1 = 1 unit per second around currentSpeed.
			float maxDSpeed = maxAcceleration * deltaTime;
			if (targetSpeed > currentSpeed + maxDSpeed)
				targetSpeed = currentSpeed + maxDSpeed;
			else if (targetSpeed < currentSpeed - maxDSpeed)
				targetSpeed = currentSpeed - maxDSpeed;

			// Now actually get the constrained movement.
			moveDist = targetSpeed * deltaTime;
			return current + moveDist;
		}
	}
}
