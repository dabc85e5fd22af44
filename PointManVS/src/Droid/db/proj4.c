/*
 * proj4.c: the native "proj4" library that Proj4Droid.cs imports (libproj4.so).
 * Thin glue from the libproj_* entry points to the PROJ API (proj.h, PROJ 6 and later).
 * Contexts are PJ_CONTEXT pointers, transforms are PJ pointers, both freed by the caller.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#include <proj.h>

/* Return the library version as major * 100 + minor * 10 + patch (the old PJ_VERSION form). */
int libproj_Version(void)
{
    PJ_INFO oInfo = proj_info();
    return oInfo.major * 100 + oInfo.minor * 10 + oInfo.patch;
}

/* Create an independent context. */
PJ_CONTEXT *libproj_NewContext(void)
{
    return proj_context_create();
}

/* Free a context. */
void libproj_FreeContext(PJ_CONTEXT *pContext)
{
    if (pContext != NULL)
        proj_context_destroy(pContext);
}

/* Set the folder where PROJ looks for proj.db and grid files. */
void libproj_SetDataPath(PJ_CONTEXT *pContext, const char *szDataPath)
{
    const char *aPaths[1];
    aPaths[0] = szDataPath;
    proj_context_set_search_paths(pContext, 1, aPaths);
}

/* A "+proj=..." definition is taken as a CRS, as the proj.4 API did. */
static char *asCrs(const char *szCrs)
{
    size_t nLen = strlen(szCrs);
    char *szOut = (char *)malloc(nLen + 11);
    if (szOut == NULL)
        return NULL;
    strcpy(szOut, szCrs);
    if (szCrs[0] == '+' && strstr(szCrs, "type=crs") == NULL)
        strcat(szOut, " +type=crs");
    return szOut;
}

/* Return a new transform between two CRS (PROJ string, WKT or "EPSG:n"), x/y in lon/lat order. */
PJ *libproj_NewTransform(PJ_CONTEXT *pContext, const char *szSourceCrs, const char *szTargetCrs)
{
    char *szSource = asCrs(szSourceCrs);
    char *szTarget = asCrs(szTargetCrs);
    PJ *pTransform = NULL;
    if (szSource != NULL && szTarget != NULL)
    {
        PJ *pRaw = proj_create_crs_to_crs(pContext, szSource, szTarget, NULL);
        if (pRaw != NULL)
        {
            pTransform = proj_normalize_for_visualization(pContext, pRaw);
            proj_destroy(pRaw);
        }
    }
    free(szSource);
    free(szTarget);
    return pTransform;
}

/* Return a new transform from one definition (a PROJ string or pipeline). */
PJ *libproj_NewCoordTransform(PJ_CONTEXT *pContext, const char *szTran)
{
    return proj_create(pContext, szTran);
}

/* Free a transform. */
void libproj_FreeTransform(PJ *pTransform)
{
    if (pTransform != NULL)
        proj_destroy(pTransform);
}

/* Angles go in and out in degrees; PROJ wants radians where the operation is angular. */
static PJ_COORD transform(PJ *pTransform, double dX, double dY, double dZ, double dT)
{
    PJ_COORD oCoord = proj_coord(dX, dY, dZ, dT);
    if (proj_angular_input(pTransform, PJ_FWD))
    {
        oCoord.v[0] = proj_torad(dX);
        oCoord.v[1] = proj_torad(dY);
    }
    oCoord = proj_trans(pTransform, PJ_FWD, oCoord);
    if (proj_angular_output(pTransform, PJ_FWD))
    {
        oCoord.v[0] = proj_todeg(oCoord.v[0]);
        oCoord.v[1] = proj_todeg(oCoord.v[1]);
    }
    return oCoord;
}

/* Transform x/y; writes 2 values. */
void libproj_Transform(PJ *pTransform, double dLon, double dLat, double *pdOut)
{
    PJ_COORD oCoord = transform(pTransform, dLon, dLat, 0.0, HUGE_VAL);
    pdOut[0] = oCoord.v[0];
    pdOut[1] = oCoord.v[1];
}

/* Transform x/y/z; writes 3 values. */
void libproj_TransformZ(PJ *pTransform, double dLon, double dLat, double dAlt, double *pdOut)
{
    PJ_COORD oCoord = transform(pTransform, dLon, dLat, dAlt, HUGE_VAL);
    pdOut[0] = oCoord.v[0];
    pdOut[1] = oCoord.v[1];
    pdOut[2] = oCoord.v[2];
}

/* Transform x/y/z at epoch t (decimal year); writes 4 values. */
void libproj_TransformZT(PJ *pTransform, double dLon, double dLat, double dAlt, double dTime, double *pdOut)
{
    PJ_COORD oCoord = transform(pTransform, dLon, dLat, dAlt, dTime);
    pdOut[0] = oCoord.v[0];
    pdOut[1] = oCoord.v[1];
    pdOut[2] = oCoord.v[2];
    pdOut[3] = oCoord.v[3];
}

/* Last error of a context. */
int libproj_GetContextError(PJ_CONTEXT *pContext)
{
    return proj_context_errno(pContext);
}

/* Last error of a transform. */
int libproj_GetTransformError(PJ *pTransform)
{
    return proj_errno(pTransform);
}

/* Text of an error code, in memory the caller frees (the .NET marshaller does). */
char *libproj_GetErrorText(int nError)
{
    const char *szText = proj_context_errno_string(NULL, nError);
    return (szText != NULL) ? strdup(szText) : NULL;
}
