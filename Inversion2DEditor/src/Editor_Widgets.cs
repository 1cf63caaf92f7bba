using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Graphics;

using Inversion2DEditor;

/// <summary>
/// Pivot widgets are screen space XYZ transforms, with arrows(0,1 and 2) along each axis.
/// Their main use are transform tools and pivot display.
/// </summary>
public abstract class PivotWidget
{
    /// <summary>
    /// Hover and Drag element are drawn a bit larger than normal.
    /// </summary>
    protected static float ActiveElementScale = 1.25f;
    protected static float HoverElementScale = 1.1f;

    public abstract void DestroyVisuals();
    public abstract void SetScene(Scene scene);
    public abstract void Draw(EditorViewportControl viewport);

    protected Matrix Transform;
    protected Matrix InvTransform;

    /// <summary>
    /// Size holds the size of the widget when rendered in screenspace.
    /// </summary>
    protected float Size;
    protected bool bVisible;

    /// <summary>
    /// Widget size is a screen space quantity, as a result widgets need to know their screen space location in the world.
    /// The widget will create a xyz transform representing its location in screen space.
    /// </summary>
    public PivotWidget(Vector2 location, float size)
    {
        Size = size;
        // Scale is applied before translation, so local units are multiples of size. For size 32
        // at (100,50), local (1,0) lands on (132,50).
        Transform = Matrix.CreateScale(size) * Matrix.CreateTranslation(location.X, location.Y, 0);
        // The inverse is cached so hit tests can map world points into local units without
        // inverting every frame.
        Matrix.Invert(ref Transform, out InvTransform);
        bVisible = false;
    }

    public Vector2 GetLocation()
    {
        Vector3 v = Transform.Translation;
        return new Vector2( v.X, v.Y );
    }

    public float GetSize()
    {
        return Size;
    }

    public Matrix GetTransform()
    {
        return Transform;
    }

    public Matrix GetInvTransform()
    {
        return InvTransform;
    }

    public Vector3 GetAxisVector3D( EAxis axis )
    {
        Vector3 v;
        // Forward is XNA's -Z axis. Any axis other than X, Y or Z falls back to unit X.
        if (EAxis.X_Axis == axis) v = Transform.Right;
        else if (EAxis.Y_Axis == axis) v = Transform.Up;
        else if (EAxis.Z_Axis == axis) v = Transform.Forward;
        else { return new Vector3( 1,0,0 ); }

        // Normalizing strips the Size scale baked into the transform, leaving only the direction.
        v.Normalize();

        return v;
    }

    public Vector2 GetAxisVector2D( EAxis axis )
    {
        Vector3 v = GetAxisVector3D(axis);
        return new Vector2(v.X, v.Y );
    }

    /// <summary>
    /// Override to update transforms for child render components
    /// </summary>
    protected virtual void RefreshTransform()
    {
        Matrix.Invert(ref Transform, out InvTransform);
    }

    /// <summary>
    /// Sets the widget transform in world space and adjusts it before rendering to match the screen space size
    /// </summary>
    public void SetTransform(ref Matrix transform)
    {
        // Size is prepended, so the caller's matrix keeps its own rotation and translation and the
        // widget still spans Size units on screen.
        Transform = Matrix.CreateScale(Size) * transform;
        // Derived classes push the new transform to their render proxies here, so this call must
        // come after Transform is assigned.
        RefreshTransform();
    }

    public virtual void SetVisibility( bool bVisible )
    {
        this.bVisible = bVisible;
    }

    public bool IsVisible()
    {
        return bVisible;
    }

    public virtual void CreateVisuals(Scene scene)
    {
    }
};

/// <summary>
/// Arrow widgets are used for translations
/// The cross origin is drawn with RenderComponents, the arrows are sprite batched.
/// </summary>
public class ArrowWidget : PivotWidget
{
    private float ArrowOffset;
    private Vector2 ArrowSize;

    protected EAxis DragAxis;
    protected EAxis HoverAxis;

    public PolygonListControlProxy Cross;

    protected class ArrowMaterial : Material
    {
        private SamplerState ArrowTextureSampler;

        public override void SetParameters(Effect effect, RenderSettings settings, int layer)
        {
            base.SetParameters(effect, settings, layer);
            // The sampler is created lazily on first use and then reused for every later draw with
            // this material.
            if( null == ArrowTextureSampler)
            {
                ArrowTextureSampler = new SamplerState();
                ArrowTextureSampler.AddressU = TextureAddressMode.Clamp;
                ArrowTextureSampler.AddressV = TextureAddressMode.Clamp;
            }
            // This runs after the base parameters, so slot 0 always ends up clamped, which keeps
            // texels from wrapping at the arrow texture edges.
            settings.Device.SamplerStates[0] = ArrowTextureSampler;
        }
    }

    protected ArrowMaterial Mat;

    public ArrowWidget(Vector2 location, float size)
        : base(location, size)
    {
        Cross = null;
        ArrowOffset = 0.75f;
        ArrowSize = new Vector2(0.5f, 0.25f);
        HoverAxis = EAxis.Invalid;
        DragAxis = EAxis.Invalid;

        Mat = new ArrowMaterial();
        Mat.Effect = "Widget.fx";
    }

    public EAxis GetDragAxis()
    {
        return DragAxis;
    }

    public void SetDragAxis(EAxis axis)
    {
        DragAxis = axis;
    }

    public EAxis GetHoverAxis()
    {
        return HoverAxis;
    }

    public void SetHoverAxis(EAxis axis)
    {
        HoverAxis = axis;
    }

    public EAxis GetAxisAtLocation(Vector2 worldLocation)
    {
        // In local units each arrow's hit box is centred 0.75 along its axis, with half extents
        // 0.5 along it and 0.25 across. X is hit for local x in (0.25, 1.25) and |y| < 0.25.
        Vector3 location = Vector3.Transform(new Vector3(worldLocation, 0), InvTransform);
        if (Math.Abs(location.X - ArrowOffset) < ArrowSize.X && Math.Abs(location.Y) < ArrowSize.Y) return EAxis.X_Axis;
        else if (Math.Abs(location.Y - ArrowOffset) < ArrowSize.X && Math.Abs(location.X) < ArrowSize.Y) return EAxis.Y_Axis;

        return EAxis.Invalid;
    }
    

    public override void SetVisibility( bool bVisible )
    {
        // Cross is null until CreateVisuals runs, so only the flag is stored before then.
        if( null != Cross) Cross.bVisible = bVisible;
        base.SetVisibility(bVisible);
    }

    /// <summary>
    /// Pivot widget relies on proxies, which in turn rely on a Scene Object ( which hosts cameras ). 
    /// To avoid dependencies flowing from Scene to PivotWidget, this is a two step construction. CreateVisuals -> Draw
    /// </summary>
    public override void CreateVisuals(Scene scene)
    {
        Cross = new PolygonListControlProxy(scene, "ArrowWidgetCross");
        Cross.Polygons.Capacity = 2;

        Cross.Polygons.Add(new RenderPolygon(2));
        Cross.Polygons[0].AddPoint(new Vector2(-0.5f, 0));
        Cross.Polygons[0].AddPoint(new Vector2(0.5f, 0));
        Cross.Polygons[0].bClosed = false;

        Cross.Polygons.Add(new RenderPolygon(2));
        Cross.Polygons[1].AddPoint(new Vector2(0, -0.5f));
        Cross.Polygons[1].AddPoint(new Vector2(0, 0.5f));
        Cross.Polygons[0].bClosed = false;

        Cross.SetColor(Color.Red);

        base.CreateVisuals(scene);
    }

    /// <summary>
    /// Widgets rely on RenderComponents, which in turn rely on Scene Objects to host cameras for them.
    /// To avoid dependencies flowing from Scene to PivotWidget, the call to Destroy is made by the class owner in the graph.
    /// </summary>
    public override void DestroyVisuals()
    {
        if (null != Cross)
        {
            Cross.Destroy();
            Cross = null;
        }
    }

    public override void SetScene(Scene scene)
    {
        if (null == Cross)
        {
            CreateVisuals(scene);
        }
        else
        {
            Cross.SetScene(scene);
        }
    }

    public override void Draw(EditorViewportControl viewport)
    {
        // Cross must exist whenever the widget is visible, since its scene supplies the sprite
        // batcher.
        if (!IsVisible()) return;

        Scene scene = Cross.GetScene();
        uint textureIndex = scene.SpriteBatcher.RegisterTexture("WidgetArrow");
        uint materialIndex = scene.SpriteBatcher.RegisterMaterial( Mat );

        // Drag takes precedence over hover, and the unhighlighted scale is 1.
        float scale = (DragAxis == EAxis.X_Axis) ? ActiveElementScale : (HoverAxis == EAxis.X_Axis ? HoverElementScale : 1.0f);
        // The arrow is placed at the centre of the same box that GetAxisAtLocation tests, so what
        // is drawn and what can be clicked line up.
        Vector2 arrowLocation = Vector2.Transform(new Vector2(ArrowOffset, 0), Transform);
        Vector2 arrowDirection = new Vector2(Transform.Right.X, Transform.Right.Y);
        scene.SpriteBatcher.DrawSprite(materialIndex, textureIndex, 255u, arrowLocation, ArrowSize * scale, arrowDirection, new Color(255, 0, 0, 255));
    
        scale = (EAxis.Y_Axis == DragAxis) ? ActiveElementScale : (EAxis.Y_Axis == HoverAxis ? HoverElementScale : 1.0f);
        Vector2 arrowLocation1 = Vector2.Transform(new Vector2(0, ArrowOffset), Transform);
        Vector2 arrowDirection1 = new Vector2(Transform.Up.X, Transform.Up.Y);
        scene.SpriteBatcher.DrawSprite(materialIndex, textureIndex, 255u, arrowLocation1, ArrowSize * scale, arrowDirection1, new Color(0, 255, 0, 255));
    }

    protected override void RefreshTransform()
    {
        // Cross must already exist when the transform changes, so SetTransform is only valid after
        // CreateVisuals.
        base.RefreshTransform();
        // Update render component transforms
        Cross.Transform = Transform;
    }
}

/// <summary>
/// Circle widgets are drawn with the Geometry Batcher
/// </summary>
public class CircleWidget : PivotWidget
{
    public float Radius;
    public float Thickness;
    public Color Color;
    public float MinAngle;
    public float MaxAngle;

    public bool bPressed;
    public bool bHovering;

    public CircleWidget(Vector2 location, float size, float radius, float thickness, Color color)
        : base(location, size)
    {
        Radius = radius;
        Thickness = thickness;
        Color = color;
        MinAngle = 0;
        // When MinAngle equals MaxAngle, both hit testing and drawing use the full circle.
        MaxAngle = 0; // equal values match whole circumference

        RingMaterial = new Material();
        RingMaterial.Effect = "SpriteBatcher.fx";
        RingMaterial.Technique = "NoTextureOpaqueTechnique";
    }

    public bool IsPointInRing(Vector2 pos)
    {
        // Revert transform and check if pos is inside the good area
        Vector2 TransformedLocation = Vector2.TransformNormal( pos - GetLocation(), InvTransform);

        // Polar coordinates to get angle and radius
        float TransformedLength = TransformedLocation.LengthSquared();
        // These are the inner and outer accepted radii, widened beyond the drawn ring. For Radius
        // 1 and Thickness 0.1 the band is 0.72 to 1.32. Squared values are compared to avoid a
        // square root.
        float MaxThickness = 0.8f * (Radius - Thickness);
        float MinThickness = 1.2f * (Radius + Thickness);

        if (TransformedLength >= MaxThickness * MaxThickness && TransformedLength <= MinThickness * MinThickness)
        {
            // Test angles if needed
            if (MinAngle == MaxAngle)
                return true;

            // Vec1 dot Vec2 = ||Vec1|| * cos(angle) -> normalizing -> dot = cos(angle)
            // If dot >= cosine( max half angle )
                // We're inside the arc angle selection
            // Bisector angle between min and max angle bounds
            float BisectorAngle = (MinAngle + MaxAngle) / 2.0f;

            // Unit direction of the bisector angle.
            Vector2 BisectorLine = new Vector2(
                (float)Math.Cos(BisectorAngle),
                (float)Math.Sin(BisectorAngle));

            // The current point in relation to the bisector line. This will be converted to cos(angle) to compare with the max angle.
            float DotBisector = Vector2.Dot(TransformedLocation, BisectorLine) / TransformedLocation.Length();

            // cos(angle) is always inverse, that is, bigger inputs convert to smaller outputs. (cos(1) < cos(0))
            // This is a problem because max being bigger than min, will actually result in a smaller result.
            // Luckily, if we take min from max, we will get allowed angles, which we will compare with our result against this "hack"
            float HalfBisectorLimit = (MaxAngle - MinAngle) / 2.0f;

            // With MinAngle 0 and MaxAngle pi/2, the bisector is pi/4 and the limit is cos(pi/4),
            // about 0.707. A point at angle 0 gives a dot of about 0.707 and sits exactly on the
            // edge of the arc.
            float CosineOfBisectorLimit = (float)Math.Cos(HalfBisectorLimit);

            // Finally if the dot compared to the limit is inside, we are indeed inside our arc area
            if (DotBisector >= CosineOfBisectorLimit)
                return true;
        }

        return false;
    }

    public override void SetVisibility(bool bVisible)
    {
        base.SetVisibility(bVisible);
    }

    /// <summary>
    /// Pivot widget relies on proxies, which in turn rely on a RenderPass. To avoid dependencies flowing from Scene to PivotWidget,
    /// this is a two step construction. CreateVisuals -> Draw
    /// </summary>
    public override void CreateVisuals(Scene scene)
    {
        base.CreateVisuals(scene);
    }

    /// <summary>
    /// Widgets rely on RenderComponents, which in turn rely on Scene Objects to host cameras for them.
    /// To avoid dependencies flowing from Scene to PivotWidget, the call to Destroy is made by the class owner in the graph.
    /// </summary>
    public override void DestroyVisuals()
    {
        
    }

    public override void SetScene(Scene scene)
    {
    }

    public override void Draw(EditorViewportControl viewport)
    {
        if (!IsVisible()) return;

        double minAngle = MinAngle;
        // The arc is split into 20 segments. The loop runs 21 times, so the last pair of vertices
        // lands on MaxAngle.
        double angle = MaxAngle - MinAngle;
        // Use whole circumference when no angle selection ( min==max [0,0] or even [6.28f,6.28f] )
        if (angle == 0)
            angle = Math.PI * 2.0;

        // Use quality 20 for now
        double arcLength = angle / 20.0;
        float thickness = 1.0f;
        // Allow bigger rings for hover, feedback
        if(bPressed) thickness = 1.45f;
        else if (bHovering) thickness = 1.25f;

        // Inner and outer radius with thickness
        float thicknessWorld = Thickness * thickness * 0.5f;
        float minCircleRadius = Radius - thicknessWorld;
        float maxCircleRadius = Radius + thicknessWorld;

        // Using the max, calculate the multiplier to convert min into max, used to form the quad strip
        float strip_multiplier = maxCircleRadius / minCircleRadius;

        GeometryBatcher2DControlProxy geometryBatcher = viewport.GetGeometryBatcher();

        // Vertices alternate inner and outer, so each step adds two triangles to the strip.
        geometryBatcher.BeginBatch(RingMaterial, null, PrimitiveType.TriangleStrip );
        GeometryBatcher2D.SimpleVertex v = new GeometryBatcher2D.SimpleVertex();

        // Many triangles will make the circle
        for (int i = 0; i <= 20; ++i)
        {
            // Convert angle.to local point
            Vector2 LocalPoint = minCircleRadius * new Vector2((float)Math.Cos(minAngle), (float)Math.Sin(minAngle));

            // convert to global from local
            v.Position = Vector2.Transform(LocalPoint, Transform);
            v.Color = Color;
            v.TexCoords = new Vector2( 0, 0 );
            v.Pad0 = 0;

            // Vertex with uv
            geometryBatcher.AddVertex( v );

            // Convert thickness to local point
            LocalPoint *= strip_multiplier;

            // Thickness to from local
            v.Position = Vector2.Transform(LocalPoint, Transform);
            geometryBatcher.AddVertex( v );

            // Increment angle an arc at a time
            minAngle += arcLength;
        }

        geometryBatcher.EndBatch();
    }

    public Material RingMaterial;
};



/// <summary>
/// Quad widget converts between a regular quad widget and a transform widget by rotating the corners and allowing modification from the edges.
/// </summary>
public class FreeTransformWidget : PivotWidget
{

    public enum EClickableElement
    {
        None,
        Corner0, Corner1, Corner2, Corner3,
        Edge0, Edge1, Edge2, Edge3,
        CornerRotator0, CornerRotator1, CornerRotator2, CornerRotator3
    };

    public Vector2 BottomLeft;
    public Vector2 TopRight;
    public float Thickness;
    public Color Color;

    public bool bPressed;
    public bool bHovering;

    public FreeTransformWidget(Vector2 location, Vector2 bottomLeft, Vector2 topRight, float thickness, Color color)
        : base(location, 1.0f)
    {
        BottomLeft = bottomLeft;
        TopRight = topRight;
        Thickness = thickness;
        Color = color;

        CircleMat = new Material();
        CircleMat.Effect = "Shapes.fx";
        CircleMat.Technique = "CircleTransparentTechnique";
    }

    public override void SetVisibility(bool bVisible)
    {
        base.SetVisibility(bVisible);

        if (null != LineProxy)
        {
            LineProxy.bVisible = bVisible;
        }
    }

    /// <summary>
    /// Pivot widget relies on proxies, which in turn rely on a RenderPass. To avoid dependencies flowing from Scene to PivotWidget,
    /// this is a two step construction. CreateVisuals -> Draw
    /// </summary>
    public override void CreateVisuals(Scene scene)
    {
        base.CreateVisuals(scene);

        LineProxy = new PolygonListControlProxy(scene, "FreeTransformToolLines");

        // 1 polygon with 5 points
        RenderPolygon p = new RenderPolygon();
        p.AddPoint(new Vector2());
        p.AddPoint(new Vector2());
        p.AddPoint(new Vector2());
        p.AddPoint(new Vector2());
        p.AddPoint(new Vector2());

        LineProxy.Polygons.Add(p);

        // This fills the five placeholder points, so the polygon must be added first.
        SetRectangle(BottomLeft, TopRight);
    }

    /// <summary>
    /// Widgets rely on RenderComponents, which in turn rely on Scene Objects to host cameras for them.
    /// To avoid dependencies flowing from Scene to PivotWidget, the call to Destroy is made by the class owner in the graph.
    /// </summary>
    public override void DestroyVisuals()
    {
        if (null != LineProxy)
        {
            LineProxy.Destroy();
            LineProxy = null;
        }
    }

    public override void SetScene(Scene scene)
    {
        if (null == LineProxy)
        {
            CreateVisuals(scene);
        }
        else
        {
            LineProxy.SetScene(scene);
        }
    }

    private float GetCornerRadius()
    {
        Vector2 size = TopRight - BottomLeft;

        // Determine circle size constrained by the screen space size of the widget
        float radius = Math.Min(size.X, size.Y) * 0.03f;
        return radius;
    }

    public override void Draw(EditorViewportControl viewport)
    {
        if (!IsVisible()) return;

        Scene scene = LineProxy.GetScene();

        // Register drawing resources used
        uint texIndex = 0;
        uint matIndex = scene.SpriteBatcher.RegisterMaterial(CircleMat);

        // Forward facing corners
        Vector2 direction = new Vector2(Transform.Right.X, Transform.Right.Y);

        // Corner handles are sized from the rectangle dimensions.
        float cornerRadius = 2.0f * GetCornerRadius();
        Vector2 cornerSize = new Vector2(cornerRadius, cornerRadius);

        // Loop over all corner points.
        RenderPolygon LocalPoints = LineProxy.Polygons[0];
        // The polygon holds 5 points, the last repeating corner 0, so corner 0 is drawn twice in
        // the same spot.
        for (int i = 0; i < LocalPoints.Count; i++ )
        {
            Vector3 localPosition = LocalPoints.Data[i].Position;
            Vector2 worldPosition = Vector2.Transform(new Vector2( localPosition.X, localPosition.Y ), Transform);
            scene.SpriteBatcher.DrawSprite(matIndex, texIndex, 0u, worldPosition, cornerSize, direction, new Color(255, 255, 255, 255));
        }
    }

    public Vector2 GetCornerLocation(int cornerIndex)
    {
        // Corners run anticlockwise: 0 bottom left, 1 bottom right, 2 top right, 3 top left. Edge
        // i runs from corner i to corner i+1.
        switch(cornerIndex)
        {
            // Bottom Left
            case 0:
                return BottomLeft;
            // Bottom Right
            case 1:
                return new Vector2( TopRight.X, BottomLeft.Y );
            // Top Right
            case 2:
                return TopRight;
            // Top Left
            case 3:
                return new Vector2( BottomLeft.X, TopRight.Y );
        }

        // Indices outside 0 to 3 yield the zero vector.
        return new Vector2();
    }

    /// <summary>
    /// Sets the rectangle dimensions, always in local space
    /// </summary>
    public void SetRectangle(Vector2 bottomLeft, Vector2 topRight)
    {
        BottomLeft = bottomLeft;
        TopRight = topRight;

        // Before CreateVisuals only the stored bounds change, and CreateVisuals applies them
        // later.
        if (null != LineProxy)
        {
            // Ensure transform is up to date
            LineProxy.Transform = Transform;

            // Set corner locations. Going around with 5 total points with the 5th one closing the loop
            for ( int i = 0; i < 5; ++i )
            {
                // % 4 wraps the 5th point back to the first corner (4 corners only)
                LineProxy.Polygons[0].SetPoint( i, GetCornerLocation(i % 4) );
            }
        }
    }

    public EClickableElement GetElementAtLocation(Vector2 location)
    {
        // A hidden widget never reports a hit.
        if (!bVisible) return EClickableElement.None;
        
        // This inverse maps the world point into the widget's local space, where the rectangle and
        // tolerances are defined.
        Matrix localToWorld = Matrix.Invert( Transform );
        Vector2 localPoint = Vector2.Transform(location, localToWorld);

        float cornerRadius = GetCornerRadius();
        
        // Go anti clockwise around to identify the corners, edges and the area in the middle
        // Corners and rotators take precedence over edges
        for( int i = 0; i < 4; ++i)
        {
            Vector2 cornerLocation = GetCornerLocation(i);

            // Calculate direction in which we are to this corner
            Vector2 cornerDirection = localPoint - GetCornerLocation(i);

            // If the direction is smaller than corner radius (distance) we are interested in the axis direction.
            float cornerDistance = cornerDirection.Length();
            // Within 3 corner radii, the inner disc picks the corner and the outer band may pick
            // the rotator. Corners are tested before edges, so they take precedence.
            if (cornerDistance <= cornerRadius * 3.0f)
            {
                // If we are within the clickable corner radius, we have to choose the corner object
                if (cornerDistance < cornerRadius)
                {
                    // This relies on the four corner, edge and rotator members being declared
                    // consecutively in index order.
                    return EClickableElement.Corner0 + i;
                }
                else
                {
                    // Otherwise the rotator is hit when the point lies outside the rectangle along either axis of the diagonal through this corner
                    Vector2 axisDirection = cornerLocation - GetCornerLocation((i + 2) % 4);
                    if( cornerDirection.X * axisDirection.X > 0 || cornerDirection.Y * axisDirection.Y > 0 )
                    {
                        return EClickableElement.CornerRotator0 + i;
                    }
                }
            }
        }

        // Find out if we are anywhere near this rectangle
        BoundingBox collisionBox = new BoundingBox(new Vector3(BottomLeft, 0) - new Vector3(0.1f), new Vector3(TopRight, 0) + new Vector3(0.1f));

        // Point is anywhere within the transform
        if (ContainmentType.Disjoint != collisionBox.Contains(new Vector3(localPoint, 0)))
        {
            for (int i = 0; i < 4; ++i)
            {
                Vector2 startAxis = GetCornerLocation(i);
                Vector2 endAxis = GetCornerLocation((i + 1) % 4);
                // Get orthogonal to axis 
                Vector2 axis = endAxis - startAxis;
                Vector2 axisOrtho = new Vector2(axis.Y, -axis.X);

                // When normalized, a dot product on this axis reveals if we're near to the axis/touching it
                axisOrtho.Normalize();
                // This is the distance to the infinite line through the edge. The bounding box
                // check above keeps hits near the segment itself.
                float orthoDist = Math.Abs(Vector2.Dot(localPoint - startAxis, axisOrtho));

                // Allow 0.1 units of leniency from the line
                if (orthoDist < 0.1f)
                {
                    // Success cases.
                    return EClickableElement.Edge0 + i;
                }
            }
        }

        return EClickableElement.None;
    }

    /// <summary>
    /// Material used to draw the corner handles
    /// </summary>
    Material CircleMat;

    PolygonListControlProxy LineProxy;
};
